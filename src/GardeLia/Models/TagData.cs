/*
 * Bundles one tag's serial number, its DmInfo and its EAS flag; the constructor stores the Uid as
 * its hex string form.
 */
using MReaderLib.Services.Reader;

namespace GardeLia.Models
{
    public class TagData
    {
        public string SN { get; set; }
        public DmInfo DM { get; set; }
        public bool Eas { get; set; }

        public TagData(Uid uid, DmInfo dm, bool eas)
        {
            SN = uid.AsHex();
            DM = dm;
            Eas = eas;
        }
    }
}
