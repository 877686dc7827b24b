/*
 * Carries the raw request text posted to the Send endpoint; its first two characters select the
 * command.
 */
using MReaderLib.Services.Reader;

namespace GardeLia.Models
{
    public class CmdRequest
    {
       public string Request { get; set; }
    }
}
