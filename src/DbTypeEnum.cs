/*
 * Lists the database kinds, each with a fixed integer value.
 */
namespace WelneLor.Data
{
    public enum DbTypeEnum
    {
        SqlServer = 0,
        Oracle = 1,
        Access = 2,
    }
}
