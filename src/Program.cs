/*
 * Loads the PKCS#11 drivers named on the command line and takes the first certificate found on a
 * token. It asks for that token's PIN and tries a login, then opens a status form with the
 * signer's serial number, name and login result. The manager is disposed only when the form's
 * message loop returns, so the session lasts as long as the window is open.
 */
using Microsoft.VisualBasic;
using Serilog;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace WelmeRel;

internal static class Program
{
    /// <summary>
    /// The arguments are the PKCS#11 driver paths.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // The relative path puts the log in the working directory, and the finally block flushes
        // it even if startup throws.
        Log.Logger = new LoggerConfiguration().WriteTo.File("WelmeRel.log").CreateLogger();
        try
        {
            using var manager = new Pkcs11Manager(args);
            var tokenCert = manager.ListTokenCertificates().FirstOrDefault();
            if (tokenCert == null)
            {
                MessageBox.Show("Takılı e-imza bulunamadı.");
                return;
            }

            var pin = Interaction.InputBox("PIN:", "E-imza");
            // A failed login shows its message but does not stop the program, and the form then
            // opens showing failure.
            var ok = manager.TryLogin(tokenCert, pin, out var error);
            if (!ok)
                MessageBox.Show(error);

            // Takes the SERIALNUMBER part of the subject: "CN=Ayşe Yılmaz,
            // SERIALNUMBER=12345678901" gives "12345678901", and a subject without one gives an
            // empty string.
            var tckn = tokenCert.Cert.Subject.Split(',').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("SERIALNUMBER=", StringComparison.OrdinalIgnoreCase))?
                .Substring("SERIALNUMBER=".Length) ?? string.Empty;
            var fullName = tokenCert.Cert.GetNameInfo(X509NameType.SimpleName, false);

            var form = new ConnectionStatusForm(tckn, fullName, ok);
            form.DisconnectRequested += (_, _) => manager.LogoutAndCloseSession();
            Application.Run(form);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
