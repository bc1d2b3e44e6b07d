/*
 * Holds the parsed command-line options; the root command's handler binds them by name and copies
 * them into the settings.
 */
namespace ObvaRo.GalroRix.Settings;

public class CommandLineArgs
{
    public string Config { get; set; }
    public string[] IrData { get; set; }
    public bool NoScan { get; set; }
    public int ConnTimeout { get; set; }
    public bool NoHttp { get; set; }
    public int HttpPort { get; set; }
    public int Port { get; set; }
    public int Conns { get; set; }
    public bool Eval { get; set; }
}
