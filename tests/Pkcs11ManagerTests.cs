/*
 * Runs Pkcs11Manager against the two SoftHSM tokens from the shared fixture. It covers listing
 * from padded, duplicate, blank and missing driver paths. It also covers login with right and
 * wrong PINs, a null certificate, an unknown driver and an unknown slot, followed by logout and
 * disposal. Signing must need a login and non-empty data, and its result must verify with the
 * certificate's public key.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WelmeRel.Models;
using Xunit;

namespace WelmeRel.Tests;

[Collection("SoftHSM")]
public class Pkcs11ManagerTests
{
    private static readonly byte[] Prescription = Encoding.UTF8.GetBytes("e-reçete");

    /// <summary>
    /// Single fails if a token shows its certificate twice or not at all.
    /// </summary>
    private static TokenCertInfo OnToken(Pkcs11Manager manager, string tokenLabel) =>
        manager.ListTokenCertificates().Single(c => c.TokenLabel == tokenLabel);

    [Fact]
    public void LoadsEachDriverOnceAndListsEveryCertificateOnce()
    {
        // Both padded entries name the same driver and must load it once, while the blank entry
        // and the missing file must not stop the others from loading.
        using var manager = new Pkcs11Manager(new[] { "  " + SoftHsm.Module, SoftHsm.Module + " ", " ", "/no/such/driver.so" });

        var certs = manager.ListTokenCertificates().ToList();

        // Exactly one entry per token, so a driver loaded twice would show here as a repeated
        // label.
        Assert.Equal(new[] { "cert", "data" }, certs.Select(c => c.TokenLabel).OrderBy(l => l));
        Assert.All(certs, c =>
        {
            // LibraryPath must come back trimmed even though both entries were padded.
            Assert.Equal(SoftHsm.Module, c.LibraryPath);
            Assert.Equal("doctor", c.Label);
            Assert.Equal("SoftHSM project", c.Manufacturer);
            Assert.Equal("SoftHSM v2", c.Model);
            Assert.False(string.IsNullOrEmpty(c.TokenSerialNumber));
        });
        Assert.Equal(new byte[] { 1 }, certs.Single(c => c.TokenLabel == "cert").CkaId);
        // A certificate without CKA_ID must give an empty array, not null.
        Assert.Empty(certs.Single(c => c.TokenLabel == "data").CkaId);
        Assert.Contains("CN=Mehmet Demir", certs.Single(c => c.TokenLabel == "data").Cert.Subject);
    }

    [Fact]
    public void LogsInWithTheRightPinOnly()
    {
        using var manager = new Pkcs11Manager(SoftHsm.Module);
        var cert = OnToken(manager, "cert");

        Assert.False(manager.TryLogin(cert, "0000", out var error));
        Assert.StartsWith("PKCS#11 login hatası: ", error);
        // Lookup failures give fixed messages, a PKCS#11 failure gives the prefixed one, and
        // success leaves error empty rather than null.
        Assert.False(manager.TryLogin(null!, SoftHsm.Pin, out error));
        Assert.Equal("TokenCertInfo boş.", error);
        Assert.True(manager.TryLogin(cert, SoftHsm.Pin, out error));
        Assert.Equal(string.Empty, error);

        // A driver path that was never loaded and a slot id that matches no slot each fail with
        // their own message.
        var elsewhere = new TokenCertInfo { Cert = cert.Cert, LibraryPath = "/no/such/driver.so" };
        Assert.False(manager.TryLogin(elsewhere, SoftHsm.Pin, out error));
        Assert.Equal("PKCS#11 modülü bulunamadı: /no/such/driver.so", error);
        var noSlot = new TokenCertInfo { Cert = cert.Cert, LibraryPath = SoftHsm.Module, SlotId = 4711 };
        Assert.False(manager.TryLogin(noSlot, SoftHsm.Pin, out error));
        Assert.Equal("Slot bulunamadı. SlotId=4711", error);

        // The wrong PIN left no session open, so a login through a session of our own ends when
        // that session, the token's last, closes.
        var factories = new Pkcs11InteropFactories();
        // A second load of the same driver, outside the manager, is used to read the token's login
        // state directly.
        using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, SoftHsm.Module, AppType.SingleThreaded);
        var slot = library.GetSlotList(SlotsType.WithTokenPresent).Single(s => s.SlotId == cert.SlotId);
        using (var session = slot.OpenSession(SessionType.ReadOnly))
            session.Login(CKU.CKU_USER, SoftHsm.Pin);
        // CKS_RO_PUBLIC_SESSION means no user is logged in on the token.
        using (var session = slot.OpenSession(SessionType.ReadOnly))
            Assert.Equal(CKS.CKS_RO_PUBLIC_SESSION, session.GetSessionInfo().State);
    }

    [Fact]
    public void LogoutEndsTheLoginAndDisposeUnloadsTheDrivers()
    {
        // No using block, since the test disposes the manager itself and then uses it again.
        var manager = new Pkcs11Manager(SoftHsm.Module);
        var cert = OnToken(manager, "cert");
        Assert.True(manager.TryLogin(cert, SoftHsm.Pin, out _));

        Assert.True(manager.IsLoggedIn(cert));
        // Login is tracked per token, so the other token on the same driver stays logged out.
        Assert.False(manager.IsLoggedIn(OnToken(manager, "data")));
        manager.LogoutAndCloseSession();
        Assert.False(manager.IsLoggedIn(cert));

        manager.Dispose();
        // After Dispose the listing is empty instead of throwing.
        Assert.Empty(manager.ListTokenCertificates());
    }

    [Fact]
    public void SignsWithTheCardKeyOnlyWhenLoggedIn()
    {
        using var manager = new Pkcs11Manager(SoftHsm.Module);
        var cert = OnToken(manager, "cert");
        // Signing before any login throws InvalidOperationException, while empty data throws
        // ArgumentException even after login.
        Assert.Throws<InvalidOperationException>(() => manager.SignData(cert, Prescription));
        Assert.True(manager.TryLogin(cert, SoftHsm.Pin, out _));
        Assert.Throws<ArgumentException>(() => manager.SignData(cert, Array.Empty<byte>()));

        // The "data" token's certificate has no CKA_ID and a second key beside its own, so only
        // the label lookup finds the right key.
        foreach (var signer in new[] { cert, OnToken(manager, "data") })
        {
            // Each signer logs into its own token before signing.
            Assert.True(manager.TryLogin(signer, SoftHsm.Pin, out _));
            var signature = manager.SignData(signer, Prescription);
            // Verifying as RSA PKCS#1 over SHA-256 with the certificate's public key proves the
            // key paired with that certificate did the signing.
            Assert.True(signer.Cert.GetRSAPublicKey().VerifyData(Prescription, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
