namespace PelroTec.Operator;

/// <summary>Operatör ana penceresi (kendi issue'sunda yazılacak).</summary>
internal sealed class MainWindow : Form
{
    public bool CloseToTray { get; set; }
}
