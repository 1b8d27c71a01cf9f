/*
 * Two report kinds, Detailed and Antibiotic, stored as 0 and 1.
 */
namespace VelviDor.Common.DataManipulation
{
    public enum ReportType
    {
        Detailed = 0,
        Antibiotic = 1
    }
}
