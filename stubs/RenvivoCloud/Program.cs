/*
 * STAND-IN for the maker's servers, for tries on this machine only; it is not the real service.
 * The licence route refuses every activation: no licence is ever issued here, so the program's
 * licence check stays in force. Start it on loopback and point the program at it:
 *   dotnet run --project stubs/RenvivoCloud --urls http://127.0.0.1:5080
 *   RENVIVO_LICENCE_API=http://127.0.0.1:5080/
 */
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/activate", () => Results.Json(new
{
    ok = false,
    error = "This licence server is a stand-in and cannot activate licences. " +
            "Please call RENVIVO TECHNOLOGY LLP for a licence file.",
    licence = (string?)null,
}));

app.Run();
