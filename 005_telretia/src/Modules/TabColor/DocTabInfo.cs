/*
 * Immutable record of a document tab that holds a document hash, title, hue and TabColorPair, all
 * set only by the constructor.
 */
namespace telretia.Modules.TabColor
{
    internal class DocTabInfo
    {
        public int DocumentHash { get; }

        public string TabTitle { get; }

        public double Hue { get; }

        public TabColorPair TabColorPair { get; }

        public DocTabInfo(int documentHash, string tabTitle, double hue, TabColorPair tabColorPair)
        {
            DocumentHash = documentHash;
            TabTitle = tabTitle;
            Hue = hue;
            TabColorPair = tabColorPair;
        }
    }
}
