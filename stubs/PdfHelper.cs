// Stand-in for DotNetStandard.PdfHelper, which no registry serves: only what SignatureHelper
// calls. It hands the rendering of HTML to PDF on to Debian's headless Chromium.
using System;
using System.Diagnostics;
using System.IO;

namespace DotNetStandard.PdfHelper;

public static class PdfHelper
{
    /// <summary>Renders html into a PDF at path, replacing a file there; SignHtml always overwrites.</summary>
    public static void CreateFromFile(string path, string html, bool overwrite)
    {
        string page = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
        File.WriteAllText(page, html);
        try
        {
            using (Process chromium = Process.Start(new ProcessStartInfo("chromium", new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-pdf-header-footer", "--print-to-pdf=" + Path.GetFullPath(path), new Uri(page).AbsoluteUri }) { RedirectStandardError = true }))
            {
                string errors = chromium.StandardError.ReadToEnd();
                chromium.WaitForExit();
                if (chromium.ExitCode != 0)
                {
                    throw new InvalidOperationException("Chromium failed: " + errors);
                }
            }
        }
        finally
        {
            File.Delete(page);
        }
    }
}
