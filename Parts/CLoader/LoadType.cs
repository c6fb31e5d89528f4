/*
 * Declares the LoadType enumeration with three members valued 0, 1 and 2.
 */
namespace CLoader
{
    public enum LoadType
    {
        Com = 0,
        Sce = 1,
        UI = 2
    }
}
