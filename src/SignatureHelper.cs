/*
 * Signs a PDF with a key and certificate chain read from a PKCS#12 file, and places a visible
 * signature next to a marker text found on a page. SignHtml hands the HTML and the source path to
 * PdfHelper, copies the source file to the destination path and passes both paths on to SignPdf.
 * SignPdf loads the key store and hands the key and chain to Sign. Sign reads the source, writes
 * the signed result over the destination and returns the destination path. Every method returns an
 * empty string instead of throwing when anything fails.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;
using Ellano.Platform.Data;
using Galmelio.Signatures;
using Galmelio.Kernel;
using Galmelio.Kernel.Pdf;
using Galmelio.Kernel.Geom;
using DotNetStandard.PdfHelper;
using Galmelio.IO.Image;
using System.Collections.Generic;
using Galmelio.Kernel.Pdf.Canvas.Parser.Listener;
using Galmelio.Kernel.Pdf.Canvas.Parser;

namespace Ellano.Core.Helpers
{
    /// <summary>
    /// Holds only static methods and no state, so each call works only on the paths and values it
    /// is given.
    /// </summary>
    public class SignatureHelper
    {
        /// <summary>
        /// Does nothing and returns an empty string when html or pdffilepath is null or empty;
        /// otherwise the result is whatever SignPdf returns.
        /// </summary>
        public static string SignHtml(SelectRequest request,string html, string pdffilepath, string newpath, string certificate,string password, string reason,string location,string imageurl,string signfield)
        {
            try
            {
                if(!string.IsNullOrEmpty(html) && !string.IsNullOrEmpty(pdffilepath))
                {
                    // This call runs before the copy, so the copy and the signing read pdffilepath
                    // as it stands after the call.
                    PdfHelper.CreateFromFile(pdffilepath, html, true);

                    FileInfo fileInfo = new FileInfo(newpath);
                    if (!fileInfo.Exists)
                    {
                        fileInfo.Create().Dispose();
                    }

                    // FileMode.Create on the destination drops any earlier content, so newpath
                    // ends up a byte copy of pdffilepath; Sign needs this copy only to count pages
                    // before it overwrites newpath with the signed output.
                    using (FileStream source = new FileStream(pdffilepath, FileMode.OpenOrCreate))
                    {
                        using (FileStream destination = new FileStream(newpath, FileMode.Create))
                        {
                            source.CopyTo(destination);
                        }
                    }
                    return SignPdf(request, pdffilepath, newpath, certificate, password, reason, location,imageurl,signfield);

                }
                return string.Empty;
            }
            catch(Exception)
            {
                return string.Empty;
            }

        }

        public static string SignPdf(SelectRequest request,string pdffilepath, string newpath, string certificate, string password, string reason, string location,string imageurl,string signfield)
        {
            try
            {
                using FileStream certificateStream = new FileStream(certificate, FileMode.Open, FileAccess.Read);
                // Any exception while opening or parsing the store ends in the empty-string return
                // below.
                var pk12 = new Pkcs12Store(certificateStream, password.ToCharArray());
                //get alias handle to key store (.PFX certificate)
                string alias = null;
                // Takes the first alias that holds a private key; if none does, alias is left as
                // the last alias listed, or null for an empty store, and reading the key from it
                // fails into the catch.
                foreach (var item in pk12.Aliases)
                {
                    alias = (string)item;
                    if (pk12.IsKeyEntry(alias)) break;
                }

                //get private key
                var pk = pk12.GetKey(alias).Key;
                //get certificate chain
                var chain = pk12.GetCertificateChain(alias);
                //convert chain into array of IX509Certificates
                var x509Chain = new X509Certificate[chain.Length];
                for (int n = 0; n < chain.Length; n++)
                {
                    x509Chain[n] = chain[n].Certificate;
                }

                // The digest is fixed to SHA-256 and the subfilter to CAdES; callers cannot choose
                // either through SignPdf.
                return Sign(request,pdffilepath, newpath, x509Chain, pk, "SHA-256", PdfSigner.CryptoStandard.CADES, reason, location,signfield,imageurl);
            }
            catch(Exception)
            {
                return string.Empty;
            }
            
        }

        /// <summary>
        /// Reads src and writes the signed PDF to dest, which must already be a readable PDF,
        /// because its page count bounds the page loop over src.
        /// </summary>
        public static string Sign(SelectRequest request,string src, string dest,X509Certificate[] chain, ICipherParameters pk, string digestAlgorithm, PdfSigner.CryptoStandard subfilter, string reason,string location, string signfield,string imageUrl)
        {
            try
            {
                // The count must be read and this document closed before the FileStream below
                // opens dest with FileMode.Create, which truncates it.
                int pageCount = 0;
                using (PdfDocument document = new PdfDocument(new PdfReader(dest)))
                {
                    pageCount = document.GetNumberOfPages();
                }

                PdfReader reader = new PdfReader(src);
                using FileStream output = new FileStream(dest, FileMode.Create);
                PdfSigner signer = new PdfSigner(reader, output, new StampingProperties());
                PdfSignatureAppearance appearance = signer.GetSignatureAppearance();


                // Each page is parsed from a fresh document opened on src and disposed at the end
                // of that pass.
                for (int i = 1; i <= pageCount; ++i)
                {
                    using PdfDocument document = new PdfDocument(new PdfReader(src));
                    FilteredEventListener listener = new FilteredEventListener();
                    LocationTextExtractionStrategy extractionStrategy = listener.AttachEventListener(new LocationTextExtractionStrategy());
                    PdfCanvasProcessor processor = new PdfCanvasProcessor(listener);
                    processor.ProcessPageContent(document.GetPage(i));

                    // Keeps every text chunk whose text contains signfield; an empty signfield
                    // matches every chunk, and a null one throws.
                    List<TextChunk> textchunks = extractionStrategy.locationalResult.Where(p => p.text.Contains(signfield)).ToList();

                    Rectangle rect = null;
                    // Only the last matching chunk counts. The box is 150 by 20, with its lower
                    // left corner 70 left of the chunk start and 8 below the y of the chunk end; a
                    // chunk starting at x 200 and ending at y 100 gives a box from (130, 92) to
                    // (280, 112).
                    foreach (TextChunk textChunk in textchunks)
                    {
                        var basePointX = textChunk.location.GetStartLocation().vals[0];
                        var basePointY = textChunk.location.GetEndLocation().vals[1];
                        rect = new Rectangle(
                            basePointX - 70,
                            basePointY - 8,
                            150,
                            20
                        );
                    }

                    // The default is set on the first pass and then kept for all later pages.
                    if (string.IsNullOrEmpty(location))
                    {
                        location = "N/A";
                    }
                    // The same appearance object is set on every page with a match, so the last
                    // such page decides the box and page number; with no match on any page, none
                    // of these setters run before signing.
                    if (rect != null)
                    {
                        if (!string.IsNullOrEmpty(imageUrl))
                        {
                            // A "~" path such as "~/img/s.png" becomes "wwwroot/img/s.png", under the
                            // current directory, before the file check.
                            imageUrl = imageUrl.Replace("~", "wwwroot");
                            // A missing image file falls back to the same settings, without a
                            // graphic or a rendering mode.
                            if (File.Exists(imageUrl))
                            {
                                var imageData = ImageDataFactory.Create(imageUrl);
                                appearance
                                   .SetReason(reason)
                                   .SetLocation(location)
                                   .SetPageRect(rect)
                                   .SetPageNumber(i)
                                   .SetSignatureGraphic(imageData)
                                   .SetContact(request.Identity.Name)
                                   .SetRenderingMode(PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION);
                            }
                            else
                            {
                                appearance
                                    .SetReason(reason)
                                    .SetLocation(location)
                                    .SetPageRect(rect)
                                    .SetPageNumber(i)
                                    .SetContact(request.Identity.Name);
                            }
                        }
                        else
                        {
                            appearance
                                   .SetReason(reason)
                                   .SetLocation(location)
                                   .SetPageRect(rect)
                                   .SetPageNumber(i)
                                   .SetContact(request.Identity.Name);
                        }
                           
                        signer.SetFieldName("Authorised signatory");
                    }
                }

                IExternalSignature externalsignature = new PrivateKeySignature(pk, digestAlgorithm);
                // Signing runs once, after the loop, with the key and digest passed in; its output
                // goes to dest through output, and dest is returned on success.
                signer.SignDetached(externalsignature, chain, null, null, null, 0, subfilter);
                return dest;
            }
            catch (Exception)
            {
                // Any failure, including a null request or Identity, returns an empty string, and
                // dest may then be left truncated or partly written.
                return string.Empty;
            }
        }

    }
    }
