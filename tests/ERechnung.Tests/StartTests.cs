/*
 * The start: every tab loads without a message, the online sync runs at most once a day, and what
 * is saved comes back from the data folder.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using ERechnung.Stubs;

namespace ERechnung.Tests;

public class StartTests : Umgebung
{
    [Fact]
    public async Task Start_laedt_jeden_Tab_ohne_Meldung_und_gleicht_hoechstens_taeglich_ab()
    {
        await Haupt.StartenAsync();
        await Haupt.StartenAsync();
        foreach (var bereich in Haupt.Tabliste.Bereiche)
        {
            Haupt.Tabliste.Auswahl = bereich;
            await Haupt.Tabliste.Laden;
            Assert.False(bereich.Veraltet);
        }
        Assert.Empty(Meldungen);
        Assert.Equal(["Lizenz", "Rückmeldung", "Kunden", "Artikel und gemerkte Positionen", "Umsatzsteuersätze", "Firma"],
            Haupt.Tabliste.Bereiche.Select(b => b.Titel));
        Assert.StartsWith("Beta: alle Module frei bis", Haupt.Lizenzhinweis);
        Assert.Equal("lizenz/abgleich", Assert.Single(Hersteller.Eingang).Pfad);
    }

    [Fact]
    public async Task Gespeicherter_Eintrag_kommt_mit_seiner_Id_wieder()
    {
        await Daten.SpeichernAsync(new Artikel { Bezeichnung = "Beratung" });
        await Daten.SpeichernAsync(new Artikel { Bezeichnung = "Wartung" });
        var artikel = (await new LokalerDatenzugriff(Ordner).ListeAsync<Artikel>()).Last();
        Assert.Equal((2, "Wartung"), (artikel.Id, artikel.Bezeichnung));
    }
}
