/*
 * Lists the three outcomes of handing an exported invoice to e-mail.
 */

namespace ERechnung.App.Infrastruktur;

/// <summary>Übergabeart einer exportierten Rechnung an die E-Mail.</summary>
public enum Uebergabeart
{
    Mapi,
    Abgebrochen,
    Ersatzweg
}
