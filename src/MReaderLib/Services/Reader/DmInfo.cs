/*
 * Plain settable holder for one tag's primary id, Isil, usage type and part numbering.
 */
namespace MReaderLib.Services.Reader;

public class DmInfo
{
    public string PrimaryId { get; set; }
    public string Isil { get; set; }
    public int TypeUsage { get; set; }
    public int PartsCount { get; set; }
    public int PartNumber { get; set; }
}
