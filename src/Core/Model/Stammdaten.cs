/*
 * The master-data records that the pages edit and the data access stores: customers with their
 * dated addresses, articles, VAT rates, the own company and the choice lists a customer refers to.
 * Every record carries the Id that the data access assigns on its first save (0: not yet saved).
 */
namespace ERechnung.Core.Model;

/// <summary>Gemeinsame Basis aller gespeicherten Stammsätze.</summary>
public abstract class Stammsatz
{
    public int Id { get; set; }
}

/// <summary>Eine frühere, unveränderliche Anschrift eines Kunden mit ihrem Geltungszeitraum.</summary>
public sealed record Anschrift(string Name, string Strasse, string Plz, string Ort, string Land, DateOnly? Von, DateOnly Bis);

public sealed class Kunde : Stammsatz
{
    public string Kundennummer { get; set; } = "";
    public string Anzeigename { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string Land { get; set; } = "DE";
    public string Email { get; set; } = "";
    public string Debitorennummer { get; set; } = "";
    public int? ZahlungsbedingungId { get; set; }
    public int? FormularId { get; set; }
    public int? BankkontoId { get; set; }
    /// <summary>Beginn der aktuellen Anschrift (null: seit jeher).</summary>
    public DateOnly? AnschriftAb { get; set; }
    public List<Anschrift> FruehereAnschriften { get; set; } = [];

    /// <summary>Die aktuelle Anschrift gilt ab <paramref name="ab"/> nicht mehr: sie wird bis zum Vortag
    /// unverändert gesichert, die Felder nehmen danach die neue Anschrift auf.</summary>
    public void AnschriftAendern(DateOnly ab)
    {
        if (AnschriftAb is { } beginn && ab <= beginn)
            throw new InvalidOperationException($"Die neue Anschrift muss nach dem {beginn:dd.MM.yyyy} beginnen, " +
                                                "an dem die aktuelle Anschrift begonnen hat.");
        FruehereAnschriften.Add(new(Anzeigename, Strasse, Plz, Ort, Land, AnschriftAb, ab.AddDays(-1)));
        AnschriftAb = ab;
    }
}

public sealed class Artikel : Stammsatz
{
    public string Artikelnummer { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public string Gruppe { get; set; } = "";
    /// <summary>UN/ECE-Einheitencode, z. B. H87 für Stück.</summary>
    public string Einheit { get; set; } = "H87";
    public decimal Preis { get; set; }
    public int? SteuersatzId { get; set; }
}

/// <summary>Umsatzsteuerkategorie nach EN 16931 (S, Z, E, AE, K, G, O).</summary>
public enum Steuerkategorie { Standard, Nullsatz, Befreit, Umkehrung, Innergemeinschaftlich, Ausfuhr, NichtSteuerbar }

public sealed class Steuersatz : Stammsatz
{
    public string Bezeichnung { get; set; } = "";
    public decimal Prozent { get; set; }
    public Steuerkategorie Kategorie { get; set; }
    public bool Aktiv { get; set; } = true;
}

/// <summary>Die eigene Firma: Absender der Belege und Lizenznehmer.</summary>
public sealed class Firma : Stammsatz
{
    public string Name { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string Land { get; set; } = "DE";
    public string? Email { get; set; }
    public string? Telefon { get; set; }
    public string? UStIdNr { get; set; }
    public string? Geschaeftsfuehrer { get; set; }
}

public sealed class Zahlungsbedingung : Stammsatz
{
    public string Bezeichnung { get; set; } = "";
    public bool Aktiv { get; set; } = true;
}

public sealed class Bankkonto : Stammsatz
{
    public string Anzeige { get; set; } = "";
    public bool Aktiv { get; set; } = true;
}

public enum Belegart { Rechnung, Angebot, Auftrag, Lieferschein, Gutschrift }

public sealed class Formularlayout : Stammsatz
{
    public string Name { get; set; } = "";
    public Belegart? Belegart { get; set; }
    public bool Aktiv { get; set; } = true;
}

/// <summary>Schlägt die nächste Kundennummer vor: die höchste Nummer mit Ziffern am Ende plus eins,
/// mit gleichem Präfix und gleicher Stellenzahl.</summary>
public sealed class Nummernvorschlag(IEnumerable<Kunde> kunden)
{
    public string Kundennummer()
    {
        // Start is the index where the trailing digits begin; numbers without them are skipped.
        var hoechste = kunden.Select(k => k.Kundennummer.Trim())
            .Select(n => (Nummer: n, Start: n.Length - n.Reverse().TakeWhile(char.IsAsciiDigit).Count()))
            .Where(n => n.Start < n.Nummer.Length)
            .OrderByDescending(n => decimal.Parse(n.Nummer[n.Start..])).FirstOrDefault();
        if (hoechste.Nummer is null) return "10001";
        var ziffern = hoechste.Nummer[hoechste.Start..];
        return hoechste.Nummer[..hoechste.Start] + (decimal.Parse(ziffern) + 1).ToString().PadLeft(ziffern.Length, '0');
    }
}
