/*
 * Holds the tool path, config path, component file, output folder and registry root for one
 * process run, as read-only values set once in the constructor.
 */
namespace SOLRONIX.Features.Isometrics.Models
{
    internal sealed class IsogenProcessRequest
    {
        public string PnpIsoPath { get; }
        public string IsoConfigPath { get; }
        public string PcfPath { get; }
        public string IsoOutputFolder { get; }
        public string RegRoot { get; }

        public IsogenProcessRequest(string pnpIsoPath, string isoConfigPath, string pcfPath,
            string isoOutputFolder, string regRoot)
        {
            PnpIsoPath = pnpIsoPath;
            IsoConfigPath = isoConfigPath;
            PcfPath = pcfPath;
            IsoOutputFolder = isoOutputFolder;
            RegRoot = regRoot;
        }
    }
}
