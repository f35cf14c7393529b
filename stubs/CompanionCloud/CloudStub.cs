// Stand-in: the routes of the licence server, the companion cloud API and its object store. Tests
// map the same routes onto an in-process test server.
using System.Security.Cryptography;
using System.Text;
using Companion.Agent;
using Companion.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace CompanionCloud;

public static class CloudStub
{
    private const string Api = "/api/a2/v1/";

    public static void AddCloud(this IServiceCollection services) => services.AddSingleton<CloudState>();

    public static void Map(IEndpointRouteBuilder app)
    {
        // The licence server never activates: a redeemed code is refused, and a status is never
        // ACTIVE, so no licence or device token ever leaves it.
        app.MapPost("/api/a2/v1/activation/redeem", () => Error(StatusCodes.Status404NotFound, "ACTIVATION_CODE_INVALID", "激活码无效或已被使用，请在小程序重新获取。"));
        app.MapGet("/api/a2/v1/activation/status", () => Json(new { status = "UNLICENSED", server_time = Now() }));

        app.MapGet(Api + "agent/bootstrap", (HttpContext http, CloudState cloud) => Device(http, () => Json(cloud.Bootstrap())));
        app.MapGet(Api + "product/state", (HttpContext http, CloudState cloud) => Device(http, () => Json(cloud.ProductState())));
        app.MapPost(Api + "reference-dps", (HttpContext http, CloudState cloud) => Mutation(http, cloud, body => cloud.ReferenceDps(body)));

        app.MapPost(Api + "product/events", (HttpContext http, CloudState cloud) => Mutation(http, cloud, body => cloud.ProductEvents(body)));
        app.MapPost(Api + "product/combat-invalidations", (HttpContext http, CloudState cloud) => Mutation(http, cloud, body => cloud.InvalidateCombat(body)));
        app.MapPost(Api + "product/combats/inline", (HttpContext http, CloudState cloud) => Mutation(http, cloud, body => cloud.CombatInline(body)));
        app.MapPost(Api + "product/combats/grants", (HttpContext http, CloudState cloud) => Mutation(http, cloud, body => cloud.CombatGrant(body, http.Request.Host.Host)));
        app.MapPost(Api + "product/combats/{combat:guid}/confirm", (HttpContext http, CloudState cloud, Guid combat) => Mutation(http, cloud, body => cloud.CombatConfirm(combat, body)));
        app.MapPost(Api + "product/combats/{combat:guid}/hit-sets", (HttpContext http, CloudState cloud, Guid combat) => Mutation(http, cloud, body => cloud.HitSet(combat, body)));
        app.MapPost(Api + "product/combats/{combat:guid}/hits/inline", (HttpContext http, CloudState cloud, Guid combat) => Mutation(http, cloud, body => cloud.HitInline(combat, body)));
        app.MapPost(Api + "product/combats/{combat:guid}/hits/grants", (HttpContext http, CloudState cloud, Guid combat) =>
            Mutation(http, cloud, body => cloud.HitGrant(combat, body, http.Request.Host.Host)));
        app.MapPost(Api + "product/combats/{combat:guid}/hits/{hit:guid}/confirm", (HttpContext http, CloudState cloud, Guid combat, Guid hit) =>
            Mutation(http, cloud, body => cloud.HitConfirm(combat, hit, body)));

        app.MapPost(Api + "captures", (HttpContext http, CloudState cloud) => Mutation(http, cloud, body => cloud.CreateCapture(body)));
        app.MapGet(Api + "captures/{capture:guid}", (HttpContext http, CloudState cloud, Guid capture) => Device(http, () => cloud.CaptureStatusOf(capture)));
        app.MapPost(Api + "captures/{capture:guid}/transitions", (HttpContext http, CloudState cloud, Guid capture) => Mutation(http, cloud, body => cloud.AppendTransitions(capture, body)));
        app.MapPost(Api + "captures/{capture:guid}/uploads", (HttpContext http, CloudState cloud, Guid capture) =>
            Mutation(http, cloud, body => cloud.GrantUpload(capture, body, http.Request.Host.Host)));
        app.MapGet(Api + "captures/{capture:guid}/uploads/{job:guid}", (HttpContext http, CloudState cloud, Guid capture, Guid job) => Device(http, () => cloud.UploadJobStatusOf(capture, job)));
        app.MapPost(Api + "captures/{capture:guid}/artifacts", (HttpContext http, CloudState cloud, Guid capture) => Mutation(http, cloud, body => cloud.Register(capture, body)));
        app.MapPost(Api + "captures/{capture:guid}/seal", (HttpContext http, CloudState cloud, Guid capture) => Mutation(http, cloud, body => cloud.Seal(capture, body)));

        // The object store: any key under the product's prefix, checked against its own headers.
        app.MapPut("/aion2-companion/{**rest}", async (HttpContext http, CloudState cloud) =>
        {
            var body = await ReadBody(http);
            return cloud.PutObject(http.Request.Path.Value!.TrimStart('/'), body, http.Request.Headers, http.Response.Headers);
        });
    }

    internal static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    internal static IResult Json(object body, int status = StatusCodes.Status200OK) =>
        Results.Text(ContractJson.Serialize(body), "application/json", Encoding.UTF8, status);

    internal static IResult Error(int status, string code, string message, bool retryable = false) =>
        Json(new { code, message, request_id = Guid.NewGuid(), retryable }, status);

    /// <summary>Every API call needs a device's bearer token.</summary>
    private static IResult Device(HttpContext http, Func<IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length == 7 + 43
            ? handle() : Error(StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_REQUIRED", "设备凭证无效。");
    }

    /// <summary>
    /// A mutation is answered once per idempotency key: a repeat with the same body gets the same
    /// answer, and the same key with another body is refused.
    /// </summary>
    private static async Task<IResult> Mutation(HttpContext http, CloudState cloud, Func<byte[], IResult> handle)
    {
        var body = await ReadBody(http);
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        return Device(http, () => key.Length is < 8 or > 128
            ? Error(StatusCodes.Status400BadRequest, "IDEMPOTENCY_KEY_REQUIRED", "缺少幂等键。")
            : cloud.Once(http.Request.Path + "|" + key, Convert.ToHexStringLower(SHA256.HashData(body)), () => handle(body)));
    }

    private static async Task<byte[]> ReadBody(HttpContext http)
    {
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
