/*
 * Loads one or more PKCS#11 libraries, lists the X.509 certificates stored on tokens that are
 * present, logs a user in on the slot that holds a chosen certificate, and signs data with the
 * matching private key using RSA PKCS#1 v1.5. Listing opens a short-lived session for each slot.
 * TryLogin opens a read-write session, logs in and keeps that session, together with the
 * certificate's identity, in _active. IsLoggedIn compares against that identity and SignData
 * reuses the session, so callers must pass the same TokenCertInfo to TryLogin before SignData.
 * Every public method other than the constructors holds _sync for its whole body, so the shared
 * session and module list are used by one thread at a time.
 */
using WelmeRel.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Serilog;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelmeRel;

/// <summary>
/// Pkcs11Interop hot path (reader+token poll -> enumerate certs -> login -> sign) üzerinde
/// session/login/material'i PROCESS-LEVEL paylaşan bağlam.
/// 
/// Not: Burada cache'lenen nesneler (ISession/ISlot) bir PKCS#11 yuvasına
/// (slot) ve aktif oturum/login durumuna bağlıdır. Modül/yuva/sertifika/token-serial değiştiğinde
/// mevcut oturum önce kapatılıp (Logout + CloseSession) yeni
/// değere göre yeniden kurulur — böylece bir sonraki imza doğru token/slot'a gider.
/// 
/// CKO_CERTIFICATE bulunmazsa CKO_DATA fallback da var (bazı sürücüler
/// sertifikaları DATA olarak sarar).
/// </summary>
public class Pkcs11Manager : IDisposable
{
    /// <summary>
    /// Guards both _active and _modules. The C# lock is reentrant, so TryLogin and SignData can
    /// call IsLoggedIn while they already hold it.
    /// </summary>
    private readonly object _sync = new();
    private readonly Pkcs11InteropFactories _factories = new();
    /// <summary>
    /// Holds only the libraries that loaded. A path that failed to load has no entry, so a
    /// TokenCertInfo naming it fails the module lookup in TryLogin.
    /// </summary>
    private readonly List<Pkcs11Module> _modules = new();
    /// <summary>
    /// Null while nobody is logged in. Only TryLogin sets it, after Login succeeds or reports that
    /// the user is already logged in, and LogoutAndCloseSession_NoLock clears it.
    /// </summary>
    private ActiveContext? _active;

    public Pkcs11Manager(string libraryPath)
        : this(new[] { libraryPath })
    {
    }

    public Pkcs11Manager(IEnumerable<string> libraryPaths)
    {
        if (libraryPaths == null) throw new ArgumentNullException(nameof(libraryPaths));

        // Normalizes the input: blank entries are dropped, the rest are trimmed, and duplicates
        // are removed case-insensitively, keeping the first spelling. For example " a.dll" and
        // "A.DLL" yield one module with the path "a.dll".
        var paths = libraryPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Log.Information("Pkcs11Manager ctor. Modül sayısı={Count}", paths.Count);

        // Each path is loaded on its own and failures are only logged, so construction never
        // throws for a bad library. The manager can end up with zero modules, and then
        // ListTokenCertificates returns an empty list.
        foreach (var p in paths)
            TryLoadModule(p);

        Log.Information("Pkcs11Manager yüklendi. Aktif modül sayısı={Count}", _modules.Count);
        foreach (var m in _modules)
            Log.Information("PKCS#11 modül aktif: {Path} ({AppType})", m.Path, m.AppType);
    }

    private void TryLoadModule(string path)
    {
        try
        {
            // Loaded as AppType.SingleThreaded. Every later call into the library is made from a
            // method that holds _sync.
            var lib = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, path, AppType.SingleThreaded);
            _modules.Add(new Pkcs11Module(path, lib, AppType.SingleThreaded));
            Log.Information("PKCS#11 modül yüklendi (SingleThreaded). Path={Path}", path);
        }
        catch (BadImageFormatException bife)
        {
            // Logged separately because it means the library's architecture does not match the
            // process, for example a 32-bit library in a 64-bit process.
            Log.Warning(bife, "PKCS#11 modül mimari uyumsuz (BadImageFormat). Path={Path}", path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PKCS#11 modül yüklenemedi. Path={Path}", path);
        }
    }

    /// <summary>
    /// PKCS#11 token info strings are fixed-length and space-padded. Trimming them and mapping
    /// blank to null makes comparisons treat a missing value as null rather than as spaces.
    /// </summary>
    private static string? TrimPkcs11(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private bool SupportsMechanism(ISlot slot, CKM mech)
    {
        // Asks the slot for its mechanism list on every call. Any error counts as "unsupported",
        // so SignData moves on to its next option instead of throwing here.
        try { return slot.GetMechanismList().Contains(mech); }
        catch (Exception ex)
        {
            Log.Debug(ex, "SupportsMechanism hata. SlotId={SlotId} CKM={Mech}", slot?.SlotId, mech);
            return false;
        }
    }

    // ======================== SIGNING MATERIAL ========================

    private static byte[] Sha256(byte[] data)
    {
        using var h = SHA256.Create();
        return h.ComputeHash(data);
    }
    private static byte[] Sha1(byte[] data)
    {
        using var h = SHA1.Create();
        return h.ComputeHash(data);
    }
    /// <summary>
    /// Puts a fixed per-algorithm prefix in front of the digest so that raw CKM_RSA_PKCS signs the
    /// same DigestInfo structure that the combined hash-and-sign mechanisms build on the token. The
    /// name must be exactly "SHA256" or "SHA1", and the digest length is not checked.
    /// </summary>
    private static byte[] BuildDigestInfo(byte[] digest, string algo)
    {
        if (algo == "SHA256")
            return new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 }
                .Concat(digest).ToArray();
        if (algo == "SHA1")
            return new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 }
                .Concat(digest).ToArray();
        throw new NotSupportedException($"Desteklenmeyen özet algoritması: {algo}");
    }

    /// <summary>
    /// Uses the TokenPresent flag when slot info is readable. If the flags are null or GetSlotInfo
    /// throws, it probes GetTokenInfo and counts a successful call as a present token.
    /// </summary>
    private static bool SlotHasToken(ISlot slot)
    {
        try
        {
            var flags = slot.GetSlotInfo().SlotFlags;
            if (flags != null) return flags.TokenPresent;
            try { _ = slot.GetTokenInfo(); return true; }
            catch { return false; }
        }
        catch
        {
            try { _ = slot.GetTokenInfo(); return true; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Used by TryLogin to find the slot again. An error or an empty token-present list falls
    /// through to listing all slots filtered by SlotHasToken, and it returns an empty list if both
    /// attempts fail.
    /// </summary>
    private List<ISlot> SafeGetSlots(Pkcs11Module mod)
    {
        try
        {
            var slots = mod.Lib.GetSlotList(SlotsType.WithTokenPresent);
            if (slots != null && slots.Count > 0) return slots;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "GetSlotList(WithTokenPresent) hata. Modül={Path}", mod.Path);
        }

        try
        {
            var all = mod.Lib.GetSlotList(SlotsType.WithOrWithoutTokenPresent);
            if (all == null || all.Count == 0) return new();
            return all.Where(SlotHasToken).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "GetSlotList fallback hata. Modül={Path}", mod.Path);
            return new();
        }
    }

    // ======================== CERT ENUMERATION ========================

    /// <summary>
    /// CKO_CERTIFICATE nesneler; bulunamazsa CKO_DATA fallback'i.
    /// </summary>
    public IEnumerable<TokenCertInfo> ListTokenCertificates()
    {
        // Walks every module and every slot with a token. Failures at slot, session or object
        // level are logged and that item is skipped, so the result holds whatever could be read
        // and may be empty.
        lock (_sync)
        {
            var result = new List<TokenCertInfo>();
            // Keyed on UniqueCertId, case-insensitive, so a certificate reached through two
            // modules or slots is listed once, with the first module and slot in load order.
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var mod in _modules)
            {
                List<ISlot> slots;
                // Unlike SafeGetSlots, only an exception triggers the fallback here; an empty
                // token-present list just means this module contributes nothing.
                try
                {
                    slots = mod.Lib.GetSlotList(SlotsType.WithTokenPresent);
                    Log.Debug("Slot list alındı (WithTokenPresent). Modül={Path} SlotCount={Count}", mod.Path, slots.Count);
                }
                catch (Exception ex1)
                {
                    Log.Debug(ex1, "WithTokenPresent slot list alınamadı, fallback WithOrWithoutTokenPresent deneniyor. Modül={Path}", mod.Path);
                    try
                    {
                        slots = mod.Lib.GetSlotList(SlotsType.WithOrWithoutTokenPresent);
                        Log.Debug("Slot list alındı (WithOrWithoutTokenPresent). Modül={Path} SlotCount={Count}", mod.Path, slots.Count);
                    }
                    catch (Exception ex2)
                    {
                        Log.Warning(ex2, "GetSlotList hata. Modül={Path}", mod.Path);
                        continue;
                    }
                }

                foreach (var slot in slots)
                {
                    // Needed because the fallback list can contain slots without a token.
                    if (!SlotHasToken(slot)) continue;

                    // These stay null when GetTokenInfo fails. The certificate is still listed,
                    // and a null serial later turns off IsLoggedIn's serial check.
                    string? serial = null, label = null, manufacturer = null, model = null;

                    try
                    {
                        var ti = slot.GetTokenInfo();
                        serial = TrimPkcs11(ti.SerialNumber);
                        label = TrimPkcs11(ti.Label);
                        manufacturer = TrimPkcs11(ti.ManufacturerId);
                        model = TrimPkcs11(ti.Model);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "TokenInfo alınamadı. SlotId={SlotId} Modül={Path}", slot.SlotId, mod.Path);
                    }

                    // This session is never logged in, so only objects visible without login are
                    // found. The using disposes it at the end of each slot iteration.
                    using var session = SafeOpenSession(slot);
                    if (session == null) continue;

                    // Set only when a certificate object parsed. The DATA search therefore also
                    // runs when the certificate search threw or returned only unreadable objects.
                    bool foundAny = false;

                    // --- A) CKO_CERTIFICATE ---
                    try
                    {
                        var attrs = new List<IObjectAttribute>
                        {
                            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                        };
                        var handles = session.FindAllObjects(attrs);

                        foreach (var obj in handles)
                        {
                            var info = TryReadCertFromObject(session, obj, mod.Path, slot.SlotId, serial, label, manufacturer, model);
                            if (info == null) continue;

                            foundAny = true;
                            if (dedup.Add(info.UniqueCertId))
                                result.Add(info);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "CKO_CERTIFICATE enumerate hata. SlotId={SlotId} Modül={Path}", slot.SlotId, mod.Path);
                    }

                    // A slot that produced any certificate object is not searched for DATA
                    // objects.
                    if (foundAny) continue;

                    // --- B) CKO_DATA fallback (bazı sürücüler/applet'ler cert'i DATA object olarak saklar) ---
                    try
                    {
                        var attrs = new List<IObjectAttribute>
                        {
                            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA)
                        };
                        var handles = session.FindAllObjects(attrs);

                        foreach (var obj in handles)
                        {
                            var info = TryReadCertFromDataObject(session, obj, mod.Path, slot.SlotId, serial, label, manufacturer, model);
                            if (info == null) continue;
                            if (dedup.Add(info.UniqueCertId))
                                result.Add(info);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "CKO_DATA fallback enumerate hata. SlotId={SlotId} Modül={Path}", slot.SlotId, mod.Path);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Read-only is tried first because listing only reads objects. Null tells the caller to skip
    /// the slot.
    /// </summary>
    private ISession? SafeOpenSession(ISlot slot)
    {
        try { return slot.OpenSession(SessionType.ReadOnly); }
        catch (Exception ex)
        {
            Log.Debug(ex, "ReadOnly session açılamadı. ReadWrite deneniyor. SlotId={SlotId}", slot.SlotId);
            try { return slot.OpenSession(SessionType.ReadWrite); }
            catch (Exception ex2)
            {
                Log.Debug(ex2, "Session açılamadı. SlotId={SlotId}", slot.SlotId);
                return null;
            }
        }
    }

    /// <summary>
    /// Reads value, id and label in one call. Any failure, including a value under 16 bytes or
    /// bytes that do not parse as a certificate, returns null so one bad object does not stop
    /// enumeration.
    /// </summary>
    private TokenCertInfo? TryReadCertFromObject(
        ISession session,
        IObjectHandle obj,
        string libraryPath,
        ulong slotId,
        string? tokenSerial,
        string? tokenLabel,
        string? manufacturer,
        string? model)
    {
        try
        {
            var attrs = session.GetAttributeValue(obj, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID, CKA.CKA_LABEL });

            byte[] certBytes = attrs[0].GetValueAsByteArray();
            if (certBytes is null || certBytes.Length < 16) return null;

            byte[] ckaId = Array.Empty<byte>();
            // A missing or unreadable id becomes an empty array. FindSigningKeyHandle then skips
            // the id match and tries the label.
            try { ckaId = attrs.Count > 1 ? attrs[1].GetValueAsByteArray() ?? Array.Empty<byte>() : Array.Empty<byte>(); }
            catch { }

            string? label = null;
            try { label = attrs.Count > 2 ? TrimPkcs11(attrs[2].GetValueAsString()) : null; }
            catch { }

            X509Certificate2 x509;
            try { x509 = new X509Certificate2(certBytes); }
            catch { return null; }

            return new TokenCertInfo
            {
                Cert = x509,
                CkaId = ckaId,
                Label = label,
                LibraryPath = libraryPath,
                SlotId = slotId,
                TokenSerialNumber = tokenSerial,
                TokenLabel = tokenLabel,
                Manufacturer = manufacturer,
                Model = model
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Same result shape as TryReadCertFromObject, but it checks the lead byte and parses the
    /// certificate before reading id and label, because DATA objects may hold other payloads.
    /// </summary>
    private TokenCertInfo? TryReadCertFromDataObject(
        ISession session,
        IObjectHandle obj,
        string libraryPath,
        ulong slotId,
        string? tokenSerial,
        string? tokenLabel,
        string? manufacturer,
        string? model)
    {
        try
        {
            var attrs = session.GetAttributeValue(obj, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID, CKA.CKA_LABEL });

            byte[] value = attrs[0].GetValueAsByteArray();
            if (value is null || value.Length < 16) return null;

            // DATA object'lerde bazen X.509 DER olmayan payload'lar da gelir; ilk baytı 0x30 değilse atlanır.
            if (value[0] != 0x30) return null;

            X509Certificate2 x509;
            try { x509 = new X509Certificate2(value); }
            catch { return null; }

            byte[] ckaId = Array.Empty<byte>();
            try { ckaId = attrs.Count > 1 ? attrs[1].GetValueAsByteArray() ?? Array.Empty<byte>() : Array.Empty<byte>(); }
            catch { }

            string? label = null;
            try { label = attrs.Count > 2 ? TrimPkcs11(attrs[2].GetValueAsString()) : null; }
            catch { }

            return new TokenCertInfo
            {
                Cert = x509,
                CkaId = ckaId,
                Label = label,
                LibraryPath = libraryPath,
                SlotId = slotId,
                TokenSerialNumber = tokenSerial,
                TokenLabel = tokenLabel,
                Manufacturer = manufacturer,
                Model = model
            };
        }
        catch { return null; }
    }

    // ======================== LOGIN ========================

    public bool TryLogin(TokenCertInfo tokenCert, string pin, out string? error)
    {
        // If the same certificate is already active, it returns true without using the PIN.
        // Otherwise the current session is closed before the module and slot are resolved, so any
        // later failure leaves nobody logged in. On every failure, error gets a message and the
        // method returns false instead of throwing.
        lock (_sync)
        {
            // On success error stays string.Empty, not null.
            error = string.Empty;
            try
            {
                if (tokenCert?.Cert is null)
                {
                    error = "TokenCertInfo boş.";
                    return false;
                }

                if (IsLoggedIn(tokenCert))
                    return true;

                LogoutAndCloseSession_NoLock();

                // Matched case-insensitively against the normalized paths kept at load time.
                var mod = _modules.FirstOrDefault(m => string.Equals(m.Path, tokenCert.LibraryPath, StringComparison.OrdinalIgnoreCase));
                if (mod == null)
                {
                    error = "PKCS#11 modülü bulunamadı: " + tokenCert.LibraryPath;
                    return false;
                }

                // The slot is looked up again by id from a fresh slot list, so a reader that has
                // since gone away produces "slot not found" instead of a stale handle.
                var slot = SafeGetSlots(mod).FirstOrDefault(s => s.SlotId == tokenCert.SlotId);
                if (slot == null)
                {
                    error = "Slot bulunamadı. SlotId=" + tokenCert.SlotId;
                    return false;
                }

                // Read-write is requested for the login session. If it cannot be opened, the
                // exception reaches the catch blocks below and becomes the error text.
                var session = slot.OpenSession(SessionType.ReadWrite);
                try
                {
                    // In PKCS#11 the login state is shared by all sessions an application has with
                    // a token, so CKR_USER_ALREADY_LOGGED_IN is accepted as success.
                    session.Login(CKU.CKU_USER, pin);
                }
                catch (Pkcs11Exception pe) when (pe.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    Log.Debug("PKCS#11: user already logged in, continuing");
                }
                catch
                {
                    // A failed login disposes the session it opened, which closes it on the token.
                    session.Dispose();
                    throw;
                }

                // CertId and CertLabel are what SignData uses to find the private key, while path,
                // slot, thumbprint and serial are what IsLoggedIn compares.
                _active = new ActiveContext
                {
                    LibraryPath = tokenCert.LibraryPath,
                    SlotId = tokenCert.SlotId,
                    Slot = slot,
                    Session = session,
                    CertId = tokenCert.CkaId,
                    CertLabel = tokenCert.Label,
                    CertThumbprint = tokenCert.Cert.Thumbprint ?? string.Empty,
                    TokenSerial = tokenCert.TokenSerialNumber
                };

                Log.Information("Smartcard login başarılı. SlotId={SlotId} Modül={Path} Thumb={Thumb}",
                    tokenCert.SlotId, tokenCert.LibraryPath, tokenCert.Cert.Thumbprint);

                return true;
            }
            catch (Pkcs11Exception pe)
            {
                error = "PKCS#11 login hatası: " + pe.Message;
                Log.Warning(pe, "PKCS#11 login hatası");
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Warning(ex, "Login genel hata");
                return false;
            }
        }
    }

    public bool IsLoggedIn(TokenCertInfo tokenCert)
    {
        // Compares the request with _active by library path, slot id and certificate thumbprint,
        // and then by token serial only when a serial was recorded. It does not ask the token
        // whether the session is still logged in. Example: the same certificate reported under a
        // different slot id returns false, which makes TryLogin start over.
        lock (_sync)
        {
            if (_active == null) return false;
            if (tokenCert?.Cert is null) return false;

            if (!string.Equals(_active.LibraryPath, tokenCert.LibraryPath, StringComparison.OrdinalIgnoreCase))
                return false;

            if (_active.SlotId != tokenCert.SlotId)
                return false;

            var thumb = tokenCert.Cert.Thumbprint ?? string.Empty;
            if (!string.Equals(_active.CertThumbprint, thumb, StringComparison.OrdinalIgnoreCase))
                return false;

            // HID flag titremeleri veya serial okunamama durumlarında "geçersiz" saymıyoruz.
            // GetTokenInfo transient olarak atanamazsa hemen logged-out sayıp yeniden login ettirmek
            // gereksiz döngüler ve yanlış hataların sebebi olurdu.
            if (!string.IsNullOrWhiteSpace(_active.TokenSerial))
            {
                try
                {
                    // Detects a different card placed in the same slot: a readable serial that
                    // differs from the one at login means not logged in.
                    var ti = _active.Slot.GetTokenInfo();
                    if (!string.Equals(TrimPkcs11(ti.SerialNumber), _active.TokenSerial, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "IsLoggedIn: GetTokenInfo transient fail; ignoring serial check");
                }
            }

            return true;
        }
    }

    // ======================== SIGNING ========================

    /// <summary>
    /// Seçili tokendeki private key üzerinden veriyi imzalar.
    /// Öncelik: 1) CKM_SHA256_RSA_PKCS  2) CKM_RSA_PKCS + elle DigestInfo(SHA-256)
    /// 3) CKM_SHA1_RSA_PKCS  4) CKM_RSA_PKCS + elle DigestInfo(SHA-1).
    /// </summary>
    public byte[] SignData(TokenCertInfo tokenCert, byte[] dataToSign)
    {
        lock (_sync)
        {
            // Both checks run under the same lock, so _active cannot change between the check and
            // the signing below.
            if (_active is null || !IsLoggedIn(tokenCert))
                throw new InvalidOperationException("Oturum açık değil veya seçili sertifika için login yok.");

            if (dataToSign is null || dataToSign.Length == 0)
                throw new ArgumentException("İmzalanacak veri boş.");

            // The key is looked up before any mechanism is chosen, so a missing key throws even
            // when the card supports every mechanism.
            var privKey = FindSigningKeyHandle(_active.Session, _active.CertId, _active.CertLabel);

            // 1) CKM_SHA256_RSA_PKCS
            if (SupportsMechanism(_active.Slot, CKM.CKM_SHA256_RSA_PKCS))
            {
                var mech = _factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                // The combined mechanism hashes on the token, so the raw data is passed unchanged.
                return _active.Session.Sign(mech, privKey, dataToSign);
            }

            // 2) Raw RSA + SHA-256 DigestInfo
            if (SupportsMechanism(_active.Slot, CKM.CKM_RSA_PKCS))
            {
                // The hash is computed locally and wrapped in DigestInfo, and the token applies
                // PKCS#1 v1.5 padding. Since that padding is deterministic, the result matches
                // step 1 for the same key.
                var digestInfo = BuildDigestInfo(Sha256(dataToSign), "SHA256");
                var mech = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                return _active.Session.Sign(mech, privKey, digestInfo);
            }

            // 3) CKM_SHA1_RSA_PKCS
            if (SupportsMechanism(_active.Slot, CKM.CKM_SHA1_RSA_PKCS))
            {
                var mech = _factories.MechanismFactory.Create(CKM.CKM_SHA1_RSA_PKCS);
                // Same as step 1 with SHA-1, for tokens that offer only this combined mechanism.
                return _active.Session.Sign(mech, privKey, dataToSign);
            }

            // 4) SHA-1 raw + DigestInfo (legacy)
            if (SupportsMechanism(_active.Slot, CKM.CKM_RSA_PKCS))
            {
                var digestInfo = BuildDigestInfo(Sha1(dataToSign), "SHA1");
                var mech = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                return _active.Session.Sign(mech, privKey, digestInfo);
            }

            // Thrown when none of the checked mechanisms is reported by the slot, including when
            // the mechanism list could not be read.
            throw new NotSupportedException("Kart gerekli RSA PKCS#1 v1.5 mekanizmalarını desteklemiyor.");
        }
    }

    /// <summary>
    /// Searches private keys in the logged-in session, where private objects are visible. It takes
    /// the first match by CKA_ID, then the first match by CKA_LABEL, and finally a lone signing
    /// key; if none of these works it throws.
    /// </summary>
    private IObjectHandle FindSigningKeyHandle(ISession session, byte[]? certId, string? certLabel)
    {
        // 1) CKA_ID eşleşmesi
        if (certId != null && certId.Length > 0)
        {
            var attrs = new List<IObjectAttribute>
            {
                _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                _factories.ObjectAttributeFactory.Create(CKA.CKA_ID, certId)
            };
            var handles = session.FindAllObjects(attrs);
            if (handles is { Count: > 0 }) return handles[0];
        }

        // 2) CKA_LABEL eşleşmesi
        if (!string.IsNullOrWhiteSpace(certLabel))
        {
            var attrs = new List<IObjectAttribute>
            {
                _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                _factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, certLabel)
            };
            var handles = session.FindAllObjects(attrs);
            if (handles is { Count: > 0 }) return handles[0];
        }

        // 3) Hiçbir eşleşme yoksa son çare: CKA_SIGN=true olan tek private key
        var fallback = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true)
        };
        var fallbackHandles = session.FindAllObjects(fallback);
        // Used only when exactly one signing key exists. With zero or several keys it throws
        // rather than pick one that might not belong to the certificate.
        if (fallbackHandles is { Count: 1 }) return fallbackHandles[0];

        throw new Exception("Private key bulunamadı (CKA_ID/CKA_LABEL eşleşmedi).");
    }

    // ======================== LOGOUT / DISPOSE ========================

    public void LogoutAndCloseSession()
    {
        // Public entry point that takes the lock. Internal callers that already hold it use the
        // NoLock version.
        lock (_sync)
        {
            LogoutAndCloseSession_NoLock();
        }
    }

    /// <summary>
    /// The caller must hold _sync. Each step has its own try, so a failing Logout still lets
    /// CloseSession and Dispose run.
    /// </summary>
    private void LogoutAndCloseSession_NoLock()
    {
        try
        {
            if (_active?.Session != null)
            {
                try { _active.Session.Logout(); } catch { }
                try { _active.Session.CloseSession(); } catch { }
                try { _active.Session.Dispose(); } catch { }
            }
        }
        finally
        {
            // Cleared in finally, so after this call IsLoggedIn is false even if closing the
            // session threw.
            _active = null;
        }
    }

    /// <summary>
    /// The session is closed before the libraries are disposed because it belongs to one of them.
    /// Afterwards the module list is empty, so listing returns nothing and TryLogin fails to find a
    /// module.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            LogoutAndCloseSession_NoLock();

            foreach (var m in _modules)
            {
                try { m.Dispose(); } catch { }
            }
            _modules.Clear();
        }
    }

    /// <summary>
    /// Pairs a loaded library with the normalized path that TryLogin matches against
    /// TokenCertInfo.LibraryPath.
    /// </summary>
    private sealed class Pkcs11Module : IDisposable
    {
        public string Path { get; }
        public IPkcs11Library Lib { get; }
        public AppType AppType { get; }

        public Pkcs11Module(string path, IPkcs11Library lib, AppType appType)
        {
            Path = path;
            Lib = lib;
            AppType = appType;
        }

        public void Dispose()
        {
            try { Lib?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Identity and handles of the one logged-in certificate. It is replaced as a whole on each
    /// login and never changed in place.
    /// </summary>
    private sealed class ActiveContext
    {
        public string LibraryPath { get; init; } = string.Empty;
        public ulong SlotId { get; init; }
        public string CertThumbprint { get; init; } = string.Empty;

        public ISlot Slot { get; init; } = default!;
        public ISession Session { get; init; } = default!;

        /// <summary>
        /// Taken from TokenCertInfo.CkaId. An empty array sends FindSigningKeyHandle straight to
        /// the label match.
        /// </summary>
        public byte[] CertId { get; init; } = default!;
        public string? CertLabel { get; init; }

        /// <summary>
        /// Null when the serial could not be read during listing, which turns off the serial
        /// comparison in IsLoggedIn.
        /// </summary>
        public string? TokenSerial { get; init; }
    }
}
