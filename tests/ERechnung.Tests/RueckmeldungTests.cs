/*
 * The feedback page: prefilled sender and technical details, the check before sending, and what
 * the vendor stand-in receives.
 */
using System.Text.Json;
using ERechnung.App.ViewModels;
using ERechnung.Stubs;

namespace ERechnung.Tests;

public class RueckmeldungTests : Umgebung
{
    [Fact]
    public async Task Absender_und_Technik_sind_vorbelegt()
    {
        await FirmaSpeichern();
        var seite = await Geladen<RueckmeldungViewModel>();
        var nummer = (await Daten.LizenzstandAsync()).Installationsnummer;
        // The sender's name is the system user and the e-mail is the saved company's address.
        Assert.Equal((Environment.UserName, "info@muster.de"), (seite.Name, seite.Email));
        // A new installation has no licence yet, so the technical text ends with the installation
        // number and the beta note.
        Assert.EndsWith($"Installation {nummer}, Lizenz keine (Beta)", seite.TechnikText);
    }

    [Fact]
    public async Task Ticket_wird_geprueft_und_ohne_Technik_gesendet()
    {
        await FirmaSpeichern();
        var seite = await Geladen<RueckmeldungViewModel>();
        seite.Text = "Der Export bricht ab.";
        await seite.SendenCommand.ExecuteAsync(null);
        // A missing subject stops the send before any request leaves.
        Assert.Equal(["Bitte einen Betreff angeben."], Meldungen);
        Assert.Empty(Hersteller.Eingang);

        (seite.Betreff, seite.TechnikMitsenden) = ("Export", false);
        await seite.SendenCommand.ExecuteAsync(null);
        var (pfad, inhalt) = Assert.Single(Hersteller.Eingang);
        Assert.Equal(("rueckmeldung", "Muster GmbH"), (pfad, inhalt.GetProperty("firma").GetString()));
        // With the technical details switched off, version and installation number are sent as
        // JSON null rather than left out.
        Assert.Equal(JsonValueKind.Null, inhalt.GetProperty("version").ValueKind);
        Assert.Equal(JsonValueKind.Null, inhalt.GetProperty("installationsnummer").ValueKind);
        Assert.Contains("Die Antwort kommt an info@muster.de.", Meldungen[1]);
        // After sending, subject and text are cleared.
        Assert.Equal(("", ""), (seite.Betreff, seite.Text));
    }
}
