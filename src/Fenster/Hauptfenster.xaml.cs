/*
 * The main window: the licence hint above one tab per page; its content comes from the view models.
 */
namespace ERechnung.App.Fenster;

public partial class Hauptfenster : System.Windows.Window
{
    public Hauptfenster() => InitializeComponent();
}
