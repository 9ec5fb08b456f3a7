/*
 * A licence read from a key signed by the vendor, and the licence state of this installation:
 * without a licence the beta runs up to its last day; with one, the state follows its term, its
 * companies and, where online checking is configured, the licence server's last answer.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ERechnung.Core.Lizenzierung;

public enum Lizenzzustand { Beta, Test, Lizenziert, Abgelaufen, Fremd, OnlineGesperrt }

/// <summary>Warum die Lizenz online gesperrt ist.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Onlinegrund>))]
public enum Onlinegrund { Keiner, Abgelehnt, AbgleichVeraltet, AnDerenGeraetAktiviert }

/// <summary>Eine Lizenz, wie sie der signierte Lizenzschlüssel des Herstellers enthält.</summary>
public sealed record Lizenz(string Lizenznummer, DateOnly GueltigBis, int Arbeitsplaetze, IReadOnlyList<string> Firmen,
    IReadOnlyList<string> Module, IReadOnlyDictionary<string, string>? Modultexte = null)
{
    // Stands in for the vendor's public key (P-256). Its point was derived from a SHA-256 hash, so no
    // private key to it exists: no key made here can pass the check.
    private const string Herstellerschluessel = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEM3oOjG9kpqXDhg4ynt+NxDz5tW9RQip/" +
                                                "WnC0PZ+n8w37u3y1SQprQw3vDlBbCHqRMsGQy8wU5bljLczhH8tjcQ==";

    /// <summary>Alle Module der Lizenz kommen zur Basis hinzu.</summary>
    public IReadOnlyList<string> Zusatzmodule => Module;

    public string Firmentext => string.Join(", ", Firmen);

    /// <summary>Der Modulname aus der Lizenz, sonst aus dem Katalog.</summary>
    public string Modultext(string kennung) => Modultexte?.GetValueOrDefault(kennung) ?? Modulkatalog.Name(kennung);

    public bool HatModul(string kennung, DateOnly heute) => heute <= GueltigBis && Module.Contains(kennung);

    /// <summary>Liest einen Lizenzschlüssel „Daten.Signatur“ (beides Base64); seine Signatur muss zum
    /// öffentlichen Schlüssel des Herstellers passen.</summary>
    public static Lizenz AusSchluessel(string schluessel)
    {
        var teile = schluessel.Trim().Split('.');
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Herstellerschluessel), out _);
            var daten = Convert.FromBase64String(teile[0]);
            if (teile.Length == 2 && ecdsa.VerifyData(daten, Convert.FromBase64String(teile[1]), HashAlgorithmName.SHA256))
                return JsonSerializer.Deserialize<Lizenz>(daten, JsonSerializerOptions.Web)!;
        }
        catch (FormatException) { }
        throw new InvalidOperationException("Der Lizenzschlüssel ist ungültig: er stammt nicht vom Hersteller oder " +
                                            "wurde verändert. Bitte den Schlüssel vollständig aus der E-Mail kopieren.");
    }
}

/// <summary>Der Lizenzstand dieser Installation an einem Tag.</summary>
public sealed class Lizenzstand
{
    /// <summary>Der letzte Tag der Beta.</summary>
    public static readonly DateOnly Betaende = new(2027, 6, 30);

    /// <param name="online">True, wenn ein Online-Lizenzdienst eingerichtet ist.</param>
    /// <param name="abgleich">Der Tag des letzten Online-Abgleichs (bzw. des Einspielens).</param>
    /// <param name="sperre">Der Grund, aus dem der Lizenzserver zuletzt ablehnte, sonst null.</param>
    public Lizenzstand(Lizenz? lizenz, string firma, DateOnly heute, string installationsnummer, bool online,
        DateOnly? abgleich, Onlinegrund? sperre, string? onlinehinweis)
    {
        (Lizenz, Heute, Installationsnummer, Onlinehinweis) = (lizenz, heute, installationsnummer, onlinehinweis);
        TageOhneAbgleich = heute.DayNumber - abgleich?.DayNumber;
        if (lizenz == null)
        {
            Zustand = heute <= Betaende ? Lizenzzustand.Beta : Lizenzzustand.Abgelaufen;
            Text = Zustand == Lizenzzustand.Beta
                ? $"Beta: alle Module frei bis {Betaende:dd.MM.yyyy}."
                : $"Die Beta ist am {Betaende:dd.MM.yyyy} abgelaufen. Bitte eine Lizenz kaufen.";
        }
        else if (lizenz.GueltigBis < heute)
            (Zustand, Text) = (Lizenzzustand.Abgelaufen, $"Lizenz {lizenz.Lizenznummer} ist am {lizenz.GueltigBis:dd.MM.yyyy} abgelaufen.");
        else if (!lizenz.Firmen.Any(f => Firmenname.Gleich(f, firma)))
            (Zustand, Text) = (Lizenzzustand.Fremd, $"Lizenz {lizenz.Lizenznummer} gilt für {lizenz.Firmentext}, nicht für „{firma}“.");
        else if (online && (sperre != null || !(TageOhneAbgleich <= 7)))
        {
            Zustand = Lizenzzustand.OnlineGesperrt;
            Onlinegrund = sperre ?? Onlinegrund.AbgleichVeraltet;
            Text = onlinehinweis ?? $"Lizenz {lizenz.Lizenznummer} wurde seit mehr als 7 Tagen nicht online geprüft. " +
                "Bitte „Jetzt online abgleichen“ wählen.";
        }
        else
            (Zustand, Text) = (Lizenzzustand.Lizenziert, $"Lizenz {lizenz.Lizenznummer}, gültig bis {lizenz.GueltigBis:dd.MM.yyyy}, " +
                $"{lizenz.Arbeitsplaetze} Arbeitsplatz/-plätze, Firmen: {lizenz.Firmentext}.");
    }

    public Lizenz? Lizenz { get; }
    public DateOnly Heute { get; }
    public DateOnly? Probeende => Betaende;
    public string? Installationsnummer { get; }
    public Lizenzzustand Zustand { get; }
    public Onlinegrund Onlinegrund { get; }
    public string Text { get; }
    /// <summary>Der Hinweis des Lizenzservers zum letzten Abgleich.</summary>
    public string? Onlinehinweis { get; }
    public int? TageOhneAbgleich { get; }
    public int? TageBisAblauf => (Lizenz?.GueltigBis ?? Betaende).DayNumber - Heute.DayNumber;
    public bool Nutzbar => Zustand is Lizenzzustand.Beta or Lizenzzustand.Lizenziert;

    /// <summary>True, wenn das Modul nutzbar ist: in der Beta jedes Modul des Katalogs.</summary>
    public bool Hat(string kennung) => Zustand == Lizenzzustand.Beta
        ? Modulkatalog.Finden(kennung) != null
        : Zustand == Lizenzzustand.Lizenziert && Lizenz!.HatModul(kennung, Heute);
}
