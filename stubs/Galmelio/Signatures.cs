// Stand-in for the signing side of the Galmelio PDF library, which no registry serves: only what
// SignatureHelper calls. PDFsharp writes the signed document and BouncyCastle its CAdES signature.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Galmelio.Kernel.Geom;
using Galmelio.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Galmelio.Signatures;

public interface IExternalSignature
{
    string GetHashAlgorithm();
    string GetEncryptionAlgorithm();
    byte[] Sign(byte[] message);
}

public class PrivateKeySignature(ICipherParameters key, string hashAlgorithm) : IExternalSignature
{
    public string GetHashAlgorithm() => hashAlgorithm;

    public string GetEncryptionAlgorithm() => key is ECPrivateKeyParameters ? "ECDSA" : "RSA";

    public byte[] Sign(byte[] message)
    {
        ISigner signer = SignerUtilities.GetSigner(hashAlgorithm + "with" + GetEncryptionAlgorithm());
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }
}

public class PdfSignatureAppearance
{
    public enum RenderingMode { DESCRIPTION, GRAPHIC_AND_DESCRIPTION }

    internal string reason, location, contact;
    internal Rectangle pageRect;
    internal int pageNumber = 1;
    internal XImage image;
    internal RenderingMode mode;

    public PdfSignatureAppearance SetReason(string reason) { this.reason = reason; return this; }
    public PdfSignatureAppearance SetLocation(string location) { this.location = location; return this; }
    public PdfSignatureAppearance SetContact(string contact) { this.contact = contact; return this; }
    public PdfSignatureAppearance SetPageRect(Rectangle pageRect) { this.pageRect = pageRect; return this; }
    public PdfSignatureAppearance SetPageNumber(int pageNumber) { this.pageNumber = pageNumber; return this; }
    public PdfSignatureAppearance SetSignatureGraphic(XImage image) { this.image = image; return this; }
    public PdfSignatureAppearance SetRenderingMode(RenderingMode mode) { this.mode = mode; return this; }
}

public class PdfSigner(PdfReader reader, Stream output, StampingProperties _)
{
    public enum CryptoStandard { CADES }

    private const string ByteRangeHole = "[0 ---------- ---------- ----------]";
    private static readonly string ContentsHole = "<" + new string('0', 16384) + ">";

    private readonly PdfSignatureAppearance appearance = new PdfSignatureAppearance();
    private string fieldName = "Signature1";

    public PdfSignatureAppearance GetSignatureAppearance() => appearance;

    public void SetFieldName(string fieldName) => this.fieldName = fieldName;

    /// <summary>Signs into the output and closes it; takes no CRL, OCSP, timestamp or size.</summary>
    public void SignDetached(IExternalSignature externalSignature, X509Certificate[] chain, object crlList, object ocspClient, object tsaClient, int estimatedSize, CryptoStandard subfilter)
    {
        using (var document = PdfSharp.Pdf.IO.PdfReader.Open(reader.Path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        using (output)
        {
            PdfPage page = document.Pages[appearance.pageNumber - 1];
            var signature = new PdfDictionary(document);
            signature.Elements.SetName("/Type", "/Sig");
            signature.Elements.SetName("/Filter", "/Adobe.PPKLite");
            signature.Elements.SetName("/SubFilter", "/ETSI.CAdES.detached");
            signature.Elements.SetDateTime("/M", DateTime.Now);
            foreach (var (key, value) in new[] { ("/Reason", appearance.reason), ("/Location", appearance.location), ("/ContactInfo", appearance.contact) }.Where(entry => entry.Item2 != null))
            {
                signature.Elements.SetString(key, value);
            }
            signature.Elements["/ByteRange"] = new PdfLiteral(ByteRangeHole);
            signature.Elements["/Contents"] = new PdfLiteral(ContentsHole);
            document.Internals.AddObject(signature);

            // An empty rect makes the signature invisible.
            Rectangle rect = appearance.pageRect ?? new Rectangle(0, 0, 0, 0);
            var field = new PdfDictionary(document);
            field.Elements.SetName("/FT", "/Sig");
            field.Elements.SetString("/T", fieldName);
            field.Elements.SetReference("/V", signature);
            field.Elements.SetName("/Subtype", "/Widget");
            field.Elements.SetReference("/P", page);
            field.Elements["/Rect"] = new PdfRectangle(new XRect(rect.X, rect.Y, rect.Width, rect.Height));
            document.Internals.AddObject(field);
            Get(page, "/Annots", new PdfArray()).Elements.Add(field.Reference);
            PdfDictionary form = Get(document.Internals.Catalog, "/AcroForm", new PdfDictionary(document));
            form.Elements.SetInteger("/SigFlags", 3);
            Get(form, "/Fields", new PdfArray()).Elements.Add(field.Reference);
            if (appearance.pageRect != null)
            {
                Draw(page, rect, chain[0].SubjectDN.GetValueList(X509Name.CN)[0] + "");
            }

            var stream = new MemoryStream();
            document.Save(stream, false);
            byte[] pdf = stream.ToArray();
            int start = Find(pdf, ContentsHole), end = start + ContentsHole.Length;
            Encoding.ASCII.GetBytes($"[0 {start} {end} {pdf.Length - end}]".PadRight(ByteRangeHole.Length)).CopyTo(pdf, Find(pdf, ByteRangeHole));
            byte[] cms = Cms(pdf.Take(start).Concat(pdf.Skip(end)).ToArray(), externalSignature, chain);
            Encoding.ASCII.GetBytes(Convert.ToHexString(cms)).CopyTo(pdf, start + 1);
            output.Write(pdf);
        }
    }

    /// <summary>The entry at key, set to empty where there is none.</summary>
    private static T Get<T>(PdfDictionary dictionary, string key, T empty) where T : PdfObject
    {
        if (dictionary.Elements.GetObject(key) == null)
        {
            dictionary.Elements[key] = empty;
        }
        return (T)dictionary.Elements.GetObject(key);
    }

    private static int Find(byte[] pdf, string text) => pdf.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text));

    /// <summary>The description in rect, with the image beside it in GRAPHIC_AND_DESCRIPTION mode.</summary>
    private void Draw(PdfPage page, Rectangle rect, string signer)
    {
        GlobalFontSettings.FontResolver ??= new FailsafeFontResolver();
        using (XGraphics graphics = XGraphics.FromPdfPage(page))
        {
            var box = new XRect(rect.X, page.Height.Point - rect.Y - rect.Height, rect.Width, rect.Height);
            XImage image = appearance.image;
            if (appearance.mode == PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION && image != null)
            {
                double scale = Math.Min(box.Width / 2 / image.PointWidth, box.Height / image.PointHeight);
                graphics.DrawImage(image, box.X, box.Y, image.PointWidth * scale, image.PointHeight * scale);
                box = new XRect(box.X + box.Width / 2, box.Y, box.Width / 2, box.Height);
            }
            new XTextFormatter(graphics).DrawString($"Digitally signed by {signer}\nDate: {DateTime.Now:yyyy.MM.dd HH:mm:ss zzz}\nReason: {appearance.reason}\nLocation: {appearance.location}",
                new XFont("Arial", box.Height / 6), XBrushes.Black, box);
        }
    }

    /// <summary>A detached CMS SignedData with the chain and a signing-certificate-v2 attribute.</summary>
    private static byte[] Cms(byte[] data, IExternalSignature externalSignature, X509Certificate[] chain)
    {
        string hash = externalSignature.GetHashAlgorithm();
        var hashId = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(hash));
        var attributes = new DerSet(
            new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
            new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(DigestUtilities.CalculateDigest(hash, data)))),
            new Attribute(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2,
                new DerSet(new SigningCertificateV2(new[] { new EssCertIDv2(hashId, DigestUtilities.CalculateDigest(hash, chain[0].GetEncoded())) }))));
        var signerInfo = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(chain[0].IssuerDN, chain[0].SerialNumber)),
            hashId,
            attributes,
            new AlgorithmIdentifier(SignerUtilities.GetObjectIdentifier(hash + "with" + externalSignature.GetEncryptionAlgorithm())),
            new DerOctetString(externalSignature.Sign(attributes.GetEncoded(Asn1Encodable.Der))),
            null);
        var signedData = new SignedData(new DerSet(hashId), new ContentInfo(CmsObjectIdentifiers.Data, null),
            new DerSet(chain.Select(certificate => certificate.CertificateStructure).ToArray()), null, new DerSet(signerInfo));
        return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
    }
}
