/*
 * The start: reads the start configuration, creates the data access on its data folder and the
 * vendor contact on its address, lets messages show in a message box, runs the start of the main
 * view model (licence hint, online sync when due) and shows the main window.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;

namespace ERechnung.App;

public partial class App : Application
{
    private async void Starten(object sender, StartupEventArgs e)
    {
        Meldung.Zeigen = (text, frage) => MessageBox.Show(text, "E-Rechnung",
            frage ? MessageBoxButton.YesNo : MessageBoxButton.OK,
            frage ? MessageBoxImage.Question : MessageBoxImage.Information) == MessageBoxResult.Yes;
        var konfig = StartKonfig.Laden();
        HttpHerstellerkontakt.Standard = new HttpHerstellerkontakt(konfig.Hersteller);
        Onlinelizenz.Standard = new Onlinelizenz(HttpHerstellerkontakt.Standard);
        var haupt = new HauptViewModel(new LokalerDatenzugriff(konfig.Datenordner));
        await Meldung.SicherAsync(haupt.StartenAsync);
        new Hauptfenster { DataContext = haupt }.Show();
    }
}
