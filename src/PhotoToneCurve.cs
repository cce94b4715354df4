namespace TalmeLor;
public static class PhotoToneCurve
{
    public static double Map(double value,ProjectSettings s){
        // WhitePoint must be above BlackPoint, otherwise the division flips or is undefined.
        double v=Math.Clamp((value-s.BlackPoint)/(s.WhitePoint-s.BlackPoint),0,1);
        v=Math.Pow(v,1/s.PhotoGamma);
        v=((v-0.5)*s.PhotoContrast+0.5)*s.PhotoBrightness;
        // Highlights above 0.7 are softly rolled off toward 1.0, blended
        // by the highlight protection amount.
        if(s.HighlightProtection>0&&v>0.7){double rolled=0.7+0.30*(1-Math.Exp(-(v-0.7)/0.3));v=v*(1-s.HighlightProtection)+rolled*s.HighlightProtection;}
        return Math.Clamp(v,0,1);
    }
}
