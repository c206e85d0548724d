/*
 * Lists the three command kinds: new, update and delete.
 */
namespace ZenteVex.Plugin
{
    internal enum CommandType
    {
        New = 0,
        Update = 1,
        Delete = 2,
    }
}
