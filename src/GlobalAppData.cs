/*
 * Holds one process-wide URL value that any code can read or replace.
 */
namespace PriraRen;

public static class GlobalAppData
{
    public static string? InitialUrl { get; set; }
}
