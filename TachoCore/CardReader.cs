/*
 * Reads a tachograph driver card through the Windows PC/SC API and packs its files into one byte
 * stream. ListReaders opens the context that Connect uses, and Connect sets the card handle and
 * protocol that every Tx call needs, so these must run in that order before Download. Download
 * selects the root files, then the first application and, if it answers, the second, reading each
 * elementary file with ReadEf and, for flagged entries, requesting a signature with Sign. Each
 * piece is written as a record of file id, type byte, 16-bit length and data, the layout that
 * DddParser.SplitBlocks cuts back apart.
 */
using System.Runtime.InteropServices;

namespace TachoCore;

/// <summary>
/// Lit une carte conducteur tachygraphe (Gen1 ou Gen2) via un lecteur PC/SC,
/// et produit un fichier .DDD.
/// </summary>
public class CardReader : IDisposable
{
    /// <summary>
    /// Receives progress messages and per-file failures from Download. The default discards them,
    /// so a caller must assign it to see which files were skipped.
    /// </summary>
    public Action<string> Log = _ => { };

    /// <summary>
    /// Passed to SelectAid by Download. AID_G1 must select or the download throws; AID_G2 is
    /// optional.
    /// </summary>
    public static readonly byte[] AID_G1 = { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
    public static readonly byte[] AID_G2 = { 0xFF, 0x53, 0x4D, 0x52, 0x44, 0x54 };

    /// <summary>
    /// ctx is set by ListReaders, and card and proto are set by Connect. Tx sends on card using
    /// proto, and Dispose releases both handles.
    /// </summary>
    private IntPtr ctx;
    private IntPtr card;
    private uint proto;

    // (fichier, faut-il demander la signature de la carte)
    private static readonly (ushort fid, bool sig)[] G1Files =
    {
        (DddParser.EF_APP, true), (DddParser.EF_CERT, false), (DddParser.EF_CA_CERT, false),
        (DddParser.EF_IDENT, true), (DddParser.EF_DOWNLOAD, true), (DddParser.EF_LICENCE, true),
        (DddParser.EF_EVENTS, true), (DddParser.EF_FAULTS, true), (DddParser.EF_ACTIVITY, true),
        (DddParser.EF_VEHICLES, true), (DddParser.EF_PLACES, true), (DddParser.EF_CURRENT, true),
        (DddParser.EF_CONTROL, true), (DddParser.EF_SPECIFIC, true),
    };

    /// <summary>
    /// Second-application list, used like G1Files. It adds the two extra certificates and the last
    /// three files, and each entry flagged true gets a type 3 signature block after its type 2 data
    /// block.
    /// </summary>
    private static readonly (ushort fid, bool sig)[] G2Files =
    {
        (DddParser.EF_APP, true), (DddParser.EF_CERT, false), (DddParser.EF_SIGN_CERT, false),
        (DddParser.EF_CA_CERT, false), (DddParser.EF_LINK_CERT, false),
        (DddParser.EF_IDENT, true), (DddParser.EF_DOWNLOAD, true), (DddParser.EF_LICENCE, true),
        (DddParser.EF_EVENTS, true), (DddParser.EF_FAULTS, true), (DddParser.EF_ACTIVITY, true),
        (DddParser.EF_VEHICLES, true), (DddParser.EF_PLACES, true), (DddParser.EF_CURRENT, true),
        (DddParser.EF_CONTROL, true), (DddParser.EF_SPECIFIC, true), (DddParser.EF_VU_USED, true),
        (DddParser.EF_GNSS, true), (DddParser.EF_APP_V2, true),
    };

    // --- PC/SC natif ---------------------------------------------------------

    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(uint scope, IntPtr r1, IntPtr r2, out IntPtr ctx);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(IntPtr ctx);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(IntPtr ctx, string? groups, char[]? readers, ref int len);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(IntPtr ctx, string reader, uint share, uint proto,
        out IntPtr card, out uint active);

    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(IntPtr card, uint disp);

    /// <summary>
    /// Mirrors the native send header: the protocol in use and the header's own size in bytes. Two
    /// uint fields make 8, which is why Tx sets Len to 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoReq { public uint Proto; public uint Len; }

    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(IntPtr card, ref IoReq send, byte[] sbuf, int slen,
        IntPtr recv, byte[] rbuf, ref int rlen);

    /// <summary>
    /// The int is reinterpreted as unsigned so the 0x8010xxxx constants can match. Any other code
    /// falls through to a hex message.
    /// </summary>
    public static string Err(int rc) => unchecked((uint)rc) switch
    {
        0x8010000B => "Le lecteur est utilisé par un autre programme. Fermez SimpleDriver puis réessayez.",
        0x8010000C => "Aucune carte dans le lecteur. Insérez votre carte conducteur, puce vers le haut.",
        0x80100066 => "La carte ne répond pas (mal insérée ou sale ?).",
        0x80100069 => "La carte a été retirée pendant la lecture.",
        0x8010001D => "Le service « Carte à puce » de Windows n'est pas démarré.",
        0x8010002E => "Aucun lecteur de carte n'est branché (SCARD_E_NO_READERS_AVAILABLE).",
        _ => $"Erreur du lecteur (code 0x{(uint)rc:X8}).",
    };

    /// <summary>
    /// Any earlier context is released first so repeated calls don't leave contexts open. The first
    /// SCardListReaders call asks for the needed length in chars, and the second fills a buffer of
    /// that size. The result is one string of names separated by NULs and ended by empty entries,
    /// which RemoveEmptyEntries drops.
    /// </summary>
    public List<string> ListReaders()
    {
        if (ctx != IntPtr.Zero) SCardReleaseContext(ctx);
        int rc = SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out ctx);
        if (rc != 0) throw new IOException(Err(rc));
        int len = 0;
        rc = SCardListReaders(ctx, null, null, ref len);
        if (rc != 0) throw new IOException(Err(rc));
        var buf = new char[len];
        rc = SCardListReaders(ctx, null, buf, ref len);
        if (rc != 0) throw new IOException(Err(rc));
        return new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    public void Connect(string reader)
    {
        // Opens the reader in shared mode and accepts either protocol. The negotiated protocol is
        // kept in proto for every later transmit.
        int rc = SCardConnect(ctx, reader, 2 /*SHARE_SHARED*/, 3 /*T0|T1*/, out card, out proto);
        if (rc != 0) throw new IOException(Err(rc));
    }

    /// <summary>Transmet une APDU, gère GET RESPONSE (61xx) et mauvais Le (6Cxx).</summary>
    public (byte[] data, int sw) Tx(params byte[] apdu)
    {
        // A 260-byte buffer holds up to 256 data bytes plus the two status bytes. rlen goes in as
        // the capacity and comes back as the received length.
        var req = new IoReq { Proto = proto, Len = 8 };
        byte[] rbuf = new byte[260];
        int rlen = rbuf.Length;
        int rc = SCardTransmit(card, ref req, apdu, apdu.Length, IntPtr.Zero, rbuf, ref rlen);
        if (rc != 0) throw new IOException(Err(rc));
        if (rlen < 2) throw new IOException("Réponse de carte invalide.");
        // The last two received bytes form the status word, high byte first; e.g. 0x90 0x00 gives
        // 0x9000.
        int sw = (rbuf[rlen - 2] << 8) | rbuf[rlen - 1];
        var data = rbuf.AsSpan(0, rlen - 2).ToArray();

        // A GET RESPONSE for the xx pending bytes is sent and its data is appended. The returned
        // status is that of the last response, and the recursion repeats while the card keeps
        // answering 61xx.
        if (sw >> 8 == 0x61) // octets utiles restants, on les récupère
        {
            var more = Tx(0x00, 0xC0, 0, 0, (byte)(sw & 0xFF));
            return (data.Concat(more.data).ToArray(), more.sw);
        }
        // The same command is resent with its last byte set to xx. The clone leaves the caller's
        // array unchanged.
        if (sw >> 8 == 0x6C) // Le incorrect, on rejoue avec le bon
        {
            var a = (byte[])apdu.Clone();
            a[^1] = (byte)(sw & 0xFF);
            return Tx(a);
        }
        return (data, sw);
    }

    /// <summary>
    /// SELECT by two-byte file id, high byte first, with no response data requested. Only 9000
    /// counts as found; the callers treat any other status as an absent file.
    /// </summary>
    private bool SelectEf(ushort fid)
        => Tx(0x00, 0xA4, 0x02, 0x0C, 0x02, (byte)(fid >> 8), (byte)fid).sw == 0x9000;

    /// <summary>
    /// SELECT by name: header, length byte, then the identifier bytes.
    /// </summary>
    private bool SelectAid(byte[] aid)
        => Tx(new byte[] { 0x00, 0xA4, 0x04, 0x0C, (byte)aid.Length }.Concat(aid).ToArray()).sw == 0x9000;

    /// <summary>Lit un fichier binaire entier (READ BINARY par blocs de 200).</summary>
    private byte[] ReadEf()
    {
        // The offset goes in P1/P2, high byte then low, and up to 200 bytes are asked per call
        // while the offset stays below 0x7FFF. A short block or 6282 ends the file, and 6B00 or
        // 6Axx means the offset is past the end. Any other unhandled status throws, which Download
        // catches per file.
        var ms = new MemoryStream();
        int off = 0;
        while (off < 0x7FFF)
        {
            var (data, sw) = Tx(0x00, 0xB0, (byte)(off >> 8), (byte)off, 200);
            if (sw == 0x9000 || sw == 0x6282)
            {
                ms.Write(data);
                off += data.Length;
                if (data.Length < 200) break;
                if (sw == 0x6282) break; // fin de fichier atteinte
                continue;
            }
            if (sw == 0x6B00 || sw >> 8 == 0x6A)
                break;
            // A wrong-length status means fewer than 200 bytes remain. lo is the largest length
            // known to read and hi the largest still possible, and rounding mid up keeps lo
            // moving. With 37 bytes left, the probes go 100, 50, 25 (ok), 37 (ok), 43, 40, 38,
            // ending with lo at 37.
            if (sw == 0x6700 || sw >> 8 == 0x67) // longueur incorrecte → fin de fichier dans ce bloc
            {
                // recherche dichotomique du nombre d'octets restants
                int lo = 0, hi = 199;
                byte[]? last = null;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    var (d2, s2) = Tx(0x00, 0xB0, (byte)(off >> 8), (byte)off, (byte)mid);
                    if (s2 == 0x9000 || s2 == 0x6282) { lo = mid; last = d2; }
                    else hi = mid - 1;
                }
                if (lo > 0)
                {
                    // last holds the data of the final successful probe. It is read again at
                    // length lo only if that probe returned a different byte count.
                    if (last == null || last.Length != lo)
                        last = Tx(0x00, 0xB0, (byte)(off >> 8), (byte)off, (byte)lo).data;
                    ms.Write(last);
                }
                break;
            }
            throw new IOException($"Lecture refusée par la carte (SW {sw:X4}).");
        }
        return ms.ToArray();
    }

    /// <summary>Signature de la carte (PSO COMPUTE DIGITAL SIGNATURE).</summary>
    private byte[]? Sign(bool gen2)
    {
        // Both commands must answer 9000, otherwise the result is null and the caller only logs or
        // skips the missing signature. The second command's last byte requests 0x80 bytes on the
        // first application and 0 on the second, which in a short command means up to 256.
        if (Tx(0x80, 0x2A, 0x90, 0x00).sw != 0x9000) return null;
        var (data, sw) = Tx(0x00, 0x2A, 0x9E, 0x9A, (byte)(gen2 ? 0 : 0x80));
        return sw == 0x9000 ? data : null;
    }

    /// <summary>Télécharge les fichiers de la carte et construit un .DDD.</summary>
    public byte[] Download()
    {
        // Output buffer filled by Put. Type 0 and 1 are data and signature under the first
        // application, 2 and 3 under the second, and the length is written big-endian in two
        // bytes.
        var o = new MemoryStream();
        void Put(ushort fid, byte type, byte[] d)
        {
            o.WriteByte((byte)(fid >> 8)); o.WriteByte((byte)fid);
            o.WriteByte(type);
            o.WriteByte((byte)(d.Length >> 8)); o.WriteByte((byte)d.Length);
            o.Write(d);
        }

        // 1) Racine : carte ICC (numéro de carte) et IC (numéro de châssis d'origine)
        Tx(0x00, 0xA4, 0x00, 0x0C, 0x02, 0x3F, 0x00); // MF
        // The root is selected just before so these two ids resolve there. Each read is guarded
        // separately and failures are only logged, so a card without them still downloads.
        foreach (ushort fid in new[] { DddParser.EF_ICC, DddParser.EF_IC })
        {
            try
            {
                if (SelectEf(fid)) { Put(fid, 0, ReadEf()); Log($"EF {fid:X4} lu"); }
            }
            catch (IOException ex) { Log($"EF {fid:X4} : {ex.Message}"); }
        }

        // 2) Application Gen1
        if (!SelectAid(AID_G1))
            throw new IOException("Cette carte n'est pas une carte tachygraphe " +
                                  "(application tachygraphe introuvable).");
        // Absent or unreadable files are logged and skipped. When flagged, the signature is
        // requested immediately after the file's read, while that file is still the selected one.
        foreach (var (fid, sig) in G1Files)
        {
            if (!SelectEf(fid)) { Log($"EF {fid:X4} absent"); continue; }
            byte[] data;
            try { data = ReadEf(); }
            catch (IOException ex) { Log($"EF {fid:X4} : {ex.Message}"); continue; }
            Put(fid, 0, data);
            Log($"EF {fid:X4} : {data.Length} octets");
            if (sig)
            {
                var s = Sign(false);
                if (s != null) Put(fid, 1, s); else Log($"Signature {fid:X4} non obtenue");
            }
        }

        // 3) Application Gen2 si présente
        if (SelectAid(AID_G2))
        {
            Log("Application Gen2 détectée");
            // Same loop under the second application, without logging absent files. The parser
            // treats a type 2 activity block as the sign of a second-generation download.
            foreach (var (fid, sig) in G2Files)
            {
                if (!SelectEf(fid)) continue;
                byte[] data;
                try { data = ReadEf(); }
                catch (IOException ex) { Log($"EF G2 {fid:X4} : {ex.Message}"); continue; }
                Put(fid, 2, data);
                Log($"EF G2 {fid:X4} : {data.Length} octets");
                if (sig) { var s = Sign(true); if (s != null) Put(fid, 3, s); }
            }
        }

        return o.ToArray();
    }

    /// <summary>Nom du fichier .DDD produit.</summary>
    public static string FileName(DriverCardData d, DateTime now)
    {
        // Keeps letters, digits and spaces, trims, and turns the remaining spaces into
        // underscores; null becomes empty. E.g. " ab c-d " gives "ab_cd", producing
        // C_yyyyMMdd_HHmm_ab_cd_<card>.DDD.
        string clean(string s) => new string((s ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim().Replace(' ', '_');
        return $"C_{now:yyyyMMdd_HHmm}_{clean(d.Surname)}_{clean(d.CardNumber)}.DDD";
    }

    public void Dispose()
    {
        // Each release is guarded separately so a failed disconnect does not prevent releasing the
        // context. Disposition 0 leaves the card as it is.
        try { if (card != IntPtr.Zero) SCardDisconnect(card, 0); } catch { }
        try { if (ctx != IntPtr.Zero) SCardReleaseContext(ctx); } catch { }
    }
}
