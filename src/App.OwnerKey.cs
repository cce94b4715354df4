namespace TalmeLor;

public partial class App
{
    static partial void ShowOwnerKeyManager(string privateKeyPath) => new OwnerLicenseWindow(privateKeyPath).Show();
}
