/*
 * The licence page over the local data access and the vendor stand-in, then the price and
 * company-name rules it rests on.
 */
using System.Text.Json;
using ERechnung.App.ViewModels;
using ERechnung.Core.Lizenzierung;
using ERechnung.Stubs;

namespace ERechnung.Tests;

/// <summary>
/// Each test gets a new data folder and main view model from Umgebung, and Hersteller.Eingang is
/// emptied first, so indexes into Meldungen and Eingang count from this test's own first message
/// and request.
/// </summary>
public class LizenzTests : Umgebung
{
    [Fact]
    public async Task Neue_Installation_ist_Beta_mit_allen_Modulen()
    {
        var seite = await Geladen<LizenzViewModel>();
        Assert.StartsWith("Beta bis ", seite.Zustand);
        Assert.Equal(["Basis", "Mahnwesen & Offene Posten", "Abo-Rechnungen"], seite.Module.Select(m => m.Name));
        Assert.All(seite.Module, m => Assert.Equal("freigeschaltet", m.Status));
        // The installation number is exactly 16 characters of upper-case hex.
        Assert.Matches("^[0-9A-F]{16}$", seite.Installationsnummer);
        // Loading the licence page alone, without StartenAsync, already fills the hint above the
        // tabs.
        Assert.StartsWith("Beta: alle Module frei bis", Haupt.Lizenzhinweis);
        Assert.Equal("Lizenz kaufen", seite.Bestellueberschrift);
    }

    [Fact]
    public async Task Preis_folgt_Modulen_Arbeitsplaetzen_und_Firmen()
    {
        // The company is saved before the page loads, so the order counts Muster GmbH as the own
        // company.
        await FirmaSpeichern();
        var seite = await Geladen<LizenzViewModel>();
        foreach (var modul in seite.Bestellmodule) modul.Gewaehlt = true;
        seite.BestellArbeitsplaetze = 2;
        // The own company named again in other spelling counts once: 60 + 12, plus a third for Zweit KG.
        seite.WeitereFirmen = "muster  gmbh.\r\nZweit KG";
        // 114.24 is 96 × 1.19, the same gross rule that Preisliste.Brutto shows below.
        Assert.StartsWith($"Jahrespreis: {96m:N2} € netto ({114.24m:N2} € brutto)", seite.Preisuebersicht);
    }

    [Fact]
    public async Task Bestellung_wird_geprueft_gesendet_und_das_Formular_geleert()
    {
        await FirmaSpeichern();
        var seite = await Geladen<LizenzViewModel>();
        (seite.Bemerkung, seite.WeitereFirmen) = ("Bitte bald", "Zweit KG");
        await seite.BestellenCommand.ExecuteAsync(null);
        Assert.Equal(["Bitte die Lizenzbedingungen akzeptieren."], Meldungen);
        Assert.Empty(Hersteller.Eingang);

        seite.BedingungenAkzeptiert = true;
        await seite.BestellenCommand.ExecuteAsync(null);
        var (pfad, inhalt) = Assert.Single(Hersteller.Eingang);
        Assert.Equal(("bestellung", "info@muster.de"), (pfad, inhalt.GetProperty("kunde").GetProperty("email").GetString()));
        Assert.StartsWith("Zahlungspflichtig bestellen?", Meldungen[1]);
        Assert.Contains($"über {53.33m:N2} € netto im Jahr ist eingegangen", Meldungen[2]);
        // A sent order resets the remark, the acceptance and the further companies.
        Assert.Equal(("", false, ""), (seite.Bemerkung, seite.BedingungenAkzeptiert, seite.WeitereFirmen));
    }

    [Fact]
    public async Task Abgleich_und_Freigabe_zeigen_die_Ablehnung_des_Servers()
    {
        var seite = await Geladen<LizenzViewModel>();
        await seite.AbgleichenCommand.ExecuteAsync(null);
        await seite.FreigebenCommand.ExecuteAsync(null);
        var ablehnung = $"Für die Installation {seite.Installationsnummer} ist keine Lizenz freigegeben.";
        Assert.Equal((ablehnung, ablehnung, ablehnung), (Meldungen[0], Meldungen[2], seite.Online));
        // The second request is the release; it carries freigeben = true.
        Assert.True(Hersteller.Eingang[1].Inhalt.GetProperty("freigeben").GetBoolean());
        Assert.StartsWith("Beta bis ", seite.Zustand);
    }

    [Fact]
    public async Task Leerer_und_gefaelschter_Schluessel_werden_abgelehnt()
    {
        var seite = await Geladen<LizenzViewModel>();
        // The first call runs with an empty key field and must only ask for a key.
        await seite.EinspielenCommand.ExecuteAsync(null);
        var daten = JsonSerializer.SerializeToUtf8Bytes(new { lizenznummer = "L-1", gueltigBis = "2099-12-31",
            arbeitsplaetze = 9, firmen = new[] { "Muster GmbH" }, module = new[] { "abo" } });
        // The key has the shape Base64 licence data, a dot, then a Base64 signature part.
        seite.Schluessel = Convert.ToBase64String(daten) + "." + Convert.ToBase64String(new byte[64]);
        await seite.EinspielenCommand.ExecuteAsync(null);
        Assert.StartsWith("Bitte den Lizenzschlüssel einfügen", Meldungen[0]);
        Assert.StartsWith("Der Lizenzschlüssel ist ungültig", Meldungen[1]);
        Assert.StartsWith("Beta bis ", seite.Zustand);
        // The rejected key never reaches storage: the data access still reports no licence.
        Assert.Null((await Daten.LizenzstandAsync()).Lizenz);
    }

    [Fact]
    public void Preisliste_Paket_Arbeitsplaetze_und_Firmen()
    {
        // With one workplace and one company, adding abo to mahnwesen raises the price from 56 to
        // 60; a second company gives 53.33, rounded to cents.
        Assert.Equal(56m, Preisliste.Jahrespreis(["mahnwesen"], 1, 1));
        Assert.Equal(60m, Preisliste.Jahrespreis(["mahnwesen", "abo"], 1, 1));
        Assert.Equal(64m, Preisliste.Jahrespreis([], 3, 1));
        Assert.Equal(53.33m, Preisliste.Jahrespreis([], 1, 2));
        // Brutto adds 19 percent: 40 × 1.19 = 47.60.
        Assert.Equal(47.60m, Preisliste.Brutto(40m));
    }

    [Fact]
    public void Firmennamen_gleich_trotz_Schreibweise()
    {
        // Case, leading and doubled spaces and the dots in g.m.b.h do not count; a different legal
        // form does.
        Assert.True(Firmenname.Gleich("Müller GmbH", " müller  g.m.b.h"));
        Assert.False(Firmenname.Gleich("Müller GmbH", "Müller AG"));
    }
}
