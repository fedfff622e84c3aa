/*
 * Xunit tests run SignatureHelper end to end. HTML becomes a PDF either through the Render helper
 * or inside SignHtml, then SignHtml, SignPdf or Sign writes the signed file. Verify checks that
 * file with the external pdfsig tool and then reads its first page back with PdfPig. Xunit builds
 * a new instance for each test, so each test gets its own pair of temporary files. The signing key
 * and chain come from data/signer.pfx.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using DotNetStandard.PdfHelper;
using Ellano.Core.Helpers;
using Ellano.Platform.Data;
using Galmelio.Signatures;
using Org.BouncyCastle.Pkcs;
using UglyToad.PdfPig.Content;
using Xunit;

namespace Security.Tests;

public class SignatureHelperTests
{
    /// <summary>
    /// Html surrounds Marker with a 300px margin, and the box checks locate the signature from
    /// Marker's position on the page.
    /// </summary>
    private const string Pfx = "data/signer.pfx", Marker = "[SIGNHERE]", Html = "<p style='margin: 300px'>Signed: " + Marker + "</p>";
    private static readonly SelectRequest Request = new SelectRequest { Identity = new GenericIdentity("Jane Doe") };
    private readonly string source = Path.GetTempFileName(), signed = Path.GetTempFileName();

    [Fact]
    public void SignHtmlSignsWithTheImageInTheBoxAtTheMarker()
    {
        // The output starts as an unrelated two-page PDF without the marker, and the later checks
        // find Marker on page 1, so the result cannot be that old file.
        PdfHelper.CreateFromFile(signed, "<p style='break-after: page'>An older file</p><p>of two pages</p>", true);
        Directory.CreateDirectory("wwwroot");
        // The call passes "~/sign.png" and expects one image on the page, so the image is staged
        // at wwwroot/sign.png under the working directory.
        File.Copy("data/sign.png", "wwwroot/sign.png", true);
        Assert.Equal(signed, SignatureHelper.SignHtml(Request, Html, source, signed, Pfx, "secret", "Approval", "Berlin", "~/sign.png", Marker));

        // A found marker gives the field "Authorised signatory"; without one the field is
        // "Signature1", as in the next test.
        Page page = Verify("Authorised signatory");
        var start = page.GetWords().Single(word => word.Text == Marker).Letters[0].StartBaseLine;
        var box = page.GetAnnotations().Single().Rectangle;
        // The box sits 70 points left of and 8 points below the marker's first baseline point and
        // is 150 by 20. For example, a start of (120.4, 500.6) rounds to (120, 501) and expects
        // (50, 493, 150, 20).
        Assert.Equal((Math.Round(start.X) - 70, Math.Round(start.Y) - 8, 150, 20), (Math.Round(box.Left), Math.Round(box.Bottom), Math.Round(box.Width), Math.Round(box.Height)));
        Assert.Single(page.GetImages());
        // Spaces are stripped so that the check ignores how the drawn text is split. "Test Signer"
        // is the certificate's common name, which Verify also requires.
        Assert.Contains("DigitallysignedbyTestSigner", page.Text.Replace(" ", ""));
    }

    [Fact]
    public void SignPdfWithoutTheMarkerSignsInvisibly()
    {
        Render("<p>No marker</p>");

        Assert.Equal(signed, SignatureHelper.SignPdf(Request, source, signed, Pfx, "secret", "Approval", "Berlin", null, Marker));

        // Without the marker the widget still exists but has a zero-area rectangle.
        Assert.Equal(0, Verify("Signature1").GetAnnotations().Single().Rectangle.Area);
    }

    [Fact]
    public void SignWithAMissingImageFileDrawsTheDescriptionOnly()
    {
        Render(Html);
        var store = new Pkcs12Store(File.OpenRead(Pfx), "secret".ToCharArray());
        // The first alias holding a private key supplies both the key and its certificate chain
        // for the lower-level Sign call.
        string alias = store.Aliases.Cast<string>().First(store.IsKeyEntry);
        var chain = store.GetCertificateChain(alias).Select(entry => entry.Certificate).ToArray();

        // Sign takes the reason, location, marker and image in a different order from SignPdf. The
        // empty location shows as "N/A" in the drawn text, and the missing image file still yields
        // a signature.
        Assert.Equal(signed, SignatureHelper.Sign(Request, source, signed, chain, store.GetKey(alias).Key, "SHA-256", PdfSigner.CryptoStandard.CADES, "Approval", "", Marker, "~/missing.png"));

        Page page = Verify("Authorised signatory");
        Assert.Empty(page.GetImages());
        Assert.Contains("Location:N/A", page.Text.Replace(" ", ""));
    }

    [Fact]
    public void EmptyHtmlAndAWrongPasswordGiveAnEmptyString()
    {
        Render(Html);

        // Both failures return an empty string instead of the output path.
        Assert.Equal("", SignatureHelper.SignHtml(Request, "", source, signed, Pfx, "secret", "Approval", "Berlin", null, Marker));
        Assert.Equal("", SignatureHelper.SignPdf(Request, source, signed, Pfx, "wrong", "Approval", "Berlin", null, Marker));
    }

    private void Render(string html)
    {
        PdfHelper.CreateFromFile(source, html, true);
        // The output file starts as a copy of the unsigned source.
        File.Copy(source, signed, true);
    }

    private Page Verify(string fieldName)
    {
        // pdfsig must be on the PATH. Reading standard output to the end collects everything the
        // tool prints before the checks run.
        string info = Process.Start(new ProcessStartInfo("pdfsig", signed) { RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
        foreach (string line in new[] { "Field Name: " + fieldName, "Common Name: Test Signer", "Hash Algorithm: SHA-256", "Type: ETSI.CAdES.detached", "Signature is Valid." })
        {
            Assert.Contains(line, info);
        }
        return UglyToad.PdfPig.PdfDocument.Open(signed).GetPage(1);
    }
}
