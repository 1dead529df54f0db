/*
 * Exposes a stored document's name, extension and content, and picks a preview image by extension.
 * jpg, jpeg and png come from the row's compressed image entry, pdf, xls, xlsx, csv, doc and docx
 * map to named icon files, and any other extension gets a fallback icon.
 */
using RensaZa.Database;

namespace RensaZa.Model;

public class DokumentDataRow : NorsavanDataRow
{
    public string Dateiname => this[CallerMemberName()] as string;

    public string Endung => this[CallerMemberName()] as string;

    /// <summary>
    /// Unlike the as casts, this direct cast throws when the value is not a byte array.
    /// </summary>
    public byte[] Datei => (byte[]) this[CallerMemberName()];

    public ImageSource Image
    {
        get
        {
            // Lower-casing makes the match case-insensitive, e.g. "PNG" is handled as "png".
            string extension = Endung.ToLower();

            if (extension is "jpg" or "jpeg" or "png")
            {
                return (ImageSource) this["Datei|ImageSourceCompressed"];
            }

            if (extension is "pdf")
            {
                return ImageSource.FromFile("pdf");
            }

            if (extension is "xlsx" or "xls" or "csv")
            {
                return ImageSource.FromFile("xls");
            }

            if (extension is "doc" or "docx")
            {
                return ImageSource.FromFile("doc");
            }

            return ImageSource.FromFile("unbekannt");
        }
    }
}
