using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;

namespace ScolarStore.Services;

/// <summary>
/// Ce que les services partagent pour parler au serveur du créateur : un seul client HTTP, les règles
/// de lecture du JSON, et la cause d'un échec dite en quelques mots.
/// </summary>
public static class ServiceReseau
{
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Noms en camelCase, lus sans tenir compte de la casse : un marqueur écrit avec les options par défaut se relit.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>La cause d'un échec, en minuscules, à la suite de « Catalogue indisponible : ».</summary>
    public static string Expliquer(Exception ex) => ex switch
    {
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "nom du serveur non résolu",
        HttpRequestException { InnerException: AuthenticationException }
            or HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "connexion sécurisée refusée",
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "connexion refusée",
        HttpRequestException { StatusCode: { } statut } => $"le serveur répond {(int)statut}",
        TaskCanceledException or TimeoutException => "pas de réponse à temps",
        JsonException => "catalogue illisible",
        _ => ex.Message,
    };
}
