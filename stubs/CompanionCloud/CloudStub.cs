// Stand-in: the routes of the licence server and of the companion cloud. Tests map the same
// routes onto an in-process test server.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace CompanionCloud;

public static class CloudStub
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // The licence server never activates: a redeemed code is refused, and a status is never
        // ACTIVE, so no licence or device token ever leaves it.
        app.MapPost("/api/a2/v1/activation/redeem", () => Error(StatusCodes.Status404NotFound, "ACTIVATION_CODE_INVALID", "激活码无效或已被使用，请在小程序重新获取。"));
        app.MapGet("/api/a2/v1/activation/status", () => Json(new { status = "UNLICENSED", server_time = Now() }));
    }

    internal static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    internal static IResult Json(object body, int status = StatusCodes.Status200OK) =>
        Results.Text(Companion.Core.ContractJson.Serialize(body), "application/json", System.Text.Encoding.UTF8, status);

    internal static IResult Error(int status, string code, string message, bool retryable = false) =>
        Json(new { code, message, request_id = Guid.NewGuid(), retryable }, status);
}
