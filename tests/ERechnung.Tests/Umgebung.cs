/*
 * What every test needs: the vendor stand-in on a free loopback port (started once, as the start
 * config would point at it), a new data and config folder, the main view model over the local data
 * access as the start builds it, and the messages the program shows instead of a message box.
 */
using System.Net;
using System.Net.Sockets;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Core.Model;
using ERechnung.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ERechnung.Tests;

public abstract class Umgebung : IDisposable
{
    static Umgebung()
    {
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var adresse = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}/";
        frei.Stop();
        Hersteller.Starten(adresse);
        HttpHerstellerkontakt.Standard = new HttpHerstellerkontakt(new Uri(adresse));
        Onlinelizenz.Standard = new Onlinelizenz(HttpHerstellerkontakt.Standard);
    }

    protected Umgebung()
    {
        // The start config lives in the user's application data, which is XDG_CONFIG_HOME here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ordner);
        Meldung.Zeigen = (text, _) => { Meldungen.Add(text); return true; };
        lock (Hersteller.Eingang) Hersteller.Eingang.Clear();
        Haupt = new HauptViewModel(new LokalerDatenzugriff(Ordner));
    }

    protected string Ordner { get; } = Directory.CreateTempSubdirectory().FullName;
    protected List<string> Meldungen { get; } = [];
    protected HauptViewModel Haupt { get; }
    protected IDatenzugriff Daten => Haupt.Daten;

    protected T Seite<T>() => Haupt.Tabliste.Bereiche.Select(b => b.Inhalt).OfType<T>().Single();

    /// <summary>Wählt den Tab der Seite, wie es der Benutzer tut, und wartet, bis sie geladen ist.</summary>
    protected async Task<T> Geladen<T>()
    {
        Haupt.Tabliste.Auswahl = Haupt.Tabliste.Bereiche.Single(b => b.Inhalt is T);
        await Haupt.Tabliste.Laden;
        return Seite<T>();
    }

    protected Task FirmaSpeichern() => Daten.SpeichernAsync(new Firma
        { Name = "Muster GmbH", Strasse = "Hauptstr. 1", Plz = "12345", Ort = "Musterstadt", Email = "info@muster.de" });

    public void Dispose() => Directory.Delete(Ordner, true);
}
