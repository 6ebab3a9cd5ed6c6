// Stand-in for the network's website: the plainest sign-in form and pages, not the real site.
using System.Net;

namespace Calvovik.StubServer;

public static class Website
{
    /// <summary>One plain page of the stand-in's website.</summary>
    public static string Page(string title, string body) =>
        $"<!doctype html><meta charset=\"utf-8\"><title>CALVOVIK stand-in: {title}</title><h1>{title}</h1>{body}";

    public static string Form(string view, string? provider, string? back, string? state, string? problem)
    {
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var fields = provider is "steam" or "discord"
            ? $"<label>{E(provider)} name <input name=\"name\"></label>"
            : "<label>Name <input name=\"name\"></label> <label>Password <input name=\"password\" type=\"password\"></label>";
        return $"""
            <!doctype html><meta charset="utf-8"><title>CALVOVIK stand-in: {E(view)}</title>
            <h1>CALVOVIK stand-in: {E(view)}</h1>
            <p class="problem">{E(problem)}</p>
            <form method="post" action="/{E(view)}">
            <input type="hidden" name="provider" value="{E(provider)}">
            <input type="hidden" name="return" value="{E(back)}">
            <input type="hidden" name="state" value="{E(state)}">
            {fields}
            <button type="submit">Continue</button>
            </form>
            """;
    }
}
