/*
 * Saves an AODL text document to a file path and refreshes the FileInfo.
 */
using AODL.Document.TextDocuments;
using AODL.Document.Content.Text;
using AODL.Document.Content.Tables;
using AODL.Document.Styles;

namespace QuaraNo.Common.Aodl.Extensions
{
    public static class OdtDocumentExtensions
    {
        public static void Save(this FileInfo file, TextDocument document)
        {
            document.SaveTo(file.FullName);
            // Refresh reloads cached file state, so Exists and Length describe the file just
            // written.
            file.Refresh();
        }
    }
}
