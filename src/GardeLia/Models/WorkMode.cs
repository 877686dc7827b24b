/*
 * Selects between Demo and Main operation, stored as 0 and 1.
 */
namespace GardeLia.Models
{
    public enum WorkMode
    {
        Demo = 0,
        Main = 1
    }
}
