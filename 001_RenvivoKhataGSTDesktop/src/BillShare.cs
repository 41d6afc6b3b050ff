/*
 * Turns a bill's PDF into a link the shop can send a customer: the PDF goes to the share service
 * (RENVIVO_SHARE_API, read the way MainWindow reads its licence API address) and the link comes
 * back. Any failure comes back as a plain sentence, never an exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Renvivo.KhataGST.Desktop;

public sealed record BillShareResult(bool Ok, string Url, string Error);

public static class BillShare
{
    private const string DefaultShareApiBaseUrl = "https://share-api.example/";

    private static string ShareApiBaseUrl
    {
        get
        {
            string? fromEnvironment = Environment.GetEnvironmentVariable("RENVIVO_SHARE_API");
            return string.IsNullOrEmpty(fromEnvironment) ? DefaultShareApiBaseUrl : fromEnvironment;
        }
    }

    public static async Task<BillShareResult> UploadAndLink(string pdfPath, string name, string? licenceId, string machineCode)
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(ShareApiBaseUrl), Timeout = TimeSpan.FromSeconds(30) };
            using var content = new ByteArrayContent(await File.ReadAllBytesAsync(pdfPath));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "v1/share?name=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(name) ? "bill.pdf" : name)) { Content = content };
            request.Headers.Add("X-Renvivo-Licence", licenceId ?? "");
            request.Headers.Add("X-Renvivo-Machine", machineCode ?? "");

            using var response = await http.SendAsync(request);
            var answer = await response.Content.ReadFromJsonAsync<Answer>(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            if (answer is { Ok: true, Url.Length: > 0 }) return new BillShareResult(true, answer.Url!, "");
            return new BillShareResult(false, "", string.IsNullOrWhiteSpace(answer?.Error)
                ? "The bill could not be shared just now. Please try again later." : answer.Error);
        }
        catch (Exception)
        {
            return new BillShareResult(false, "", "The sharing service could not be reached. Check the internet connection and try again.");
        }
    }

    private sealed record Answer(bool Ok, string? Url, string? Error);
}
