// STAND-IN for sign-in, compiled into the example only: no identity provider is rebuilt here. It turns
// request headers into the request's ClaimsPrincipal, with the claim names of AuditActorOptions'
// defaults, so the library's own accessor finds the actor. Any caller can claim any identity with it.
using System.Security.Claims;

namespace Calravex.AuditLog.Example;

/// <summary>Signs the caller in from the X-User-Id, X-User-Name, X-Client-Id and X-Company-Id headers.</summary>
internal static class HeaderSignIn
{
    public static IApplicationBuilder UseHeaderSignIn(this IApplicationBuilder app) => app.Use((context, next) =>
    {
        var claims = new List<Claim>();
        void Add(string header, string type)
        {
            if (context.Request.Headers[header] is [{ } value]) claims.Add(new Claim(type, value));
        }

        Add("X-User-Id", "sub");
        Add("X-User-Name", "name");
        Add("X-Client-Id", "client_id");
        Add("X-Company-Id", "companyId");
        if (claims.Count > 0) context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Header"));
        return next(context);
    });
}
