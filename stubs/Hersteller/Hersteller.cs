/*
 * Stand-in for the vendor's server, which cannot be had here. It takes feedback tickets and orders
 * as JSON, checks their required fields and answers with a text made from the request; an order is
 * only received, nothing is unlocked. The licence sync always refuses and never sends a key.
 * Start: dotnet run --project stubs/Hersteller -- http://127.0.0.1:5080/
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ERechnung.Stubs;

public static class Hersteller
{
    /// <summary>Every request received, as path and JSON body, in order.</summary>
    public static readonly List<(string Pfad, JsonElement Inhalt)> Eingang = [];
    private static int _nummer;

    public static void Main(string[] args)
    {
        Starten(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
        Console.WriteLine("Hersteller-Stand-in läuft; Ende mit Strg+C.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts listening on the prefix (e.g. http://127.0.0.1:5080/) and answers in the background.</summary>
    public static HttpListener Starten(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                try { Beantworten(ctx); }
                catch (Exception e) { Senden(ctx, 400, "Anfrage nicht lesbar: " + e.Message); }
            }
        });
        return listener;
    }

    private static void Beantworten(HttpListenerContext ctx)
    {
        var pfad = ctx.Request.Url!.AbsolutePath.Trim('/');
        var inhalt = JsonDocument.Parse(ctx.Request.InputStream).RootElement.Clone();
        lock (Eingang) Eingang.Add((pfad, inhalt));
        string Text(params string[] weg) => weg.Aggregate(inhalt, (e, n) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var w) ? w : default)
            is { ValueKind: JsonValueKind.String } w ? w.GetString()! : "";
        var (status, antwort) = pfad switch
        {
            "rueckmeldung" when new[] { Text("betreff"), Text("text"), Text("email") }.Any(string.IsNullOrWhiteSpace) =>
                (400, "Betreff, Text und E-Mail-Adresse sind Pflicht."),
            "rueckmeldung" => (200, (object)new { meldung = $"Danke! Ihre Rückmeldung ist als Ticket {Interlocked.Increment(ref _nummer)} " +
                                                            $"eingegangen. Die Antwort kommt an {Text("email")}." }),
            "bestellung" when Text("installationsnummer") == "" || Text("kunde", "email") == "" ||
                              !inhalt.GetProperty("bedingungenAkzeptiert").GetBoolean() =>
                (400, "Installationsnummer, E-Mail-Adresse und die Zustimmung zu den Bedingungen sind Pflicht."),
            "bestellung" => (200, new { meldung = $"Bestellung {Interlocked.Increment(ref _nummer)} über " +
                $"{inhalt.GetProperty("jahrespreis").GetDecimal():N2} € netto im Jahr ist eingegangen. Die Rechnung geht an " +
                $"{Text("kunde", "email")}; freigeschaltet wird nach Zahlungseingang." }),
            "lizenz/abgleich" => (200, new { freigegeben = false, grund = "Abgelehnt",
                hinweis = $"Für die Installation {Text("installationsnummer")} ist keine Lizenz freigegeben." }),
            _ => (404, "Unbekannte Adresse.")
        };
        Senden(ctx, status, antwort);
    }

    /// <summary>A text goes out as it is, anything else as JSON.</summary>
    private static void Senden(HttpListenerContext ctx, int status, object antwort)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.OutputStream.Write(antwort is string s ? Encoding.UTF8.GetBytes(s) : JsonSerializer.SerializeToUtf8Bytes(antwort));
        ctx.Response.Close();
    }
}
