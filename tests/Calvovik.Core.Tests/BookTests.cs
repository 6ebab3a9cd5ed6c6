using Calvovik.Core;

namespace Calvovik.Core.Tests;

public class BookTests
{
    const string State = """{"t":"chat.state","vtc":{"tag":"CZT","color":"#f00"},"max":120}""";
    static string Msg(long id, string channel = "global") =>
        $$$"""{"t":"chat","id":{{{id}}},"channel":"{{{channel}}}","name":"Jan","text":"hi {{{id}}}","vtc":{"tag":"CZT"}}""";

    [Fact]
    public void Chat_ShowsMessagesOnlyAfterState_OnceById_AndResets()
    {
        var chat = new ChatBook();
        Assert.False(chat.Handle(Msg(1)));          // before chat.state
        Assert.False(chat.Handle("{not json"));
        Assert.True(chat.Handle(State));
        Assert.Equal(120, chat.MaxLength);
        Assert.Equal(new ChatVtc("CZT", "CZT", "#f00"), chat.Vtc);
        Assert.True(chat.Handle(Msg(1)));
        Assert.False(chat.Handle(Msg(1)));          // repeated id
        Assert.False(chat.Handle(Msg(2, "team")));  // unknown channel
        Assert.True(chat.Handle(Msg(3, "vtc")));
        Assert.Equal("CZT", Assert.Single(chat.Global).Vtc!.Name);
        Assert.Single(chat.VtcMessages);

        Assert.True(chat.Handle("""{"t":"chat.removed","id":3}"""));
        Assert.Empty(chat.VtcMessages);
        Assert.True(chat.Handle("""{"t":"chat.error","reason":"not in vtc"}"""));
        Assert.True(chat.NeedsState);
        Assert.Equal(1, chat.ErrorCount);

        Assert.True(chat.Handle(null));
        Assert.False(chat.Available);
        Assert.Empty(chat.Global);
        Assert.False(chat.Handle(null));
    }

    [Fact]
    public void Chat_HistoryReplacesChannel_KeepsNewest_AndMuteFollowsState()
    {
        var chat = new ChatBook();
        chat.Handle("""{"t":"chat.state","muted":{"reason":"spam"}}""");
        Assert.True(chat.Muted);
        Assert.Equal("spam", chat.MutedReason);
        var many = string.Join(",", Enumerable.Range(1, ChatBook.MaxShown + 5)
            .Select(i => $$$"""{"id":{{{i}}},"channel":"global","name":"a","text":"b"}"""));
        Assert.True(chat.Handle($$$"""{"t":"chat.history","channel":"global","messages":[{{{many}}}]}"""));
        Assert.Equal(ChatBook.MaxShown, chat.Global.Count);
        Assert.Equal(6, chat.Global[0].Id);
        chat.Handle("""{"t":"chat.state"}""");
        Assert.False(chat.Muted);
        Assert.True(chat.Handle("""{"t":"chat.error","reason":"not logged in"}"""));
        Assert.False(chat.Available);
    }

    static string Convoy(string id, string starts, string ends, bool mine = true, string state = "planned") =>
        $$$"""{"id":"{{{id}}}","title":"T{{{id}}}","startsAt":"{{{starts}}}","endsAt":"{{{ends}}}","mine":{{{(mine ? "true" : "false")}}},"state":"{{{state}}}","members":[{"name":"Eva","vtc":{"tag":"X","name":"Xen"}},{"noname":1}]}""";

    [Fact]
    public void Convoys_ListReplaces_NextMinePicksEarliestUnfinished_AndResets()
    {
        var book = new ConvoyBook();
        Assert.False(book.Handle("""{"t":"convoys"}"""));
        Assert.False(book.Handle("[1]"));
        var json = "{\"t\":\"convoys\",\"convoys\":[" + string.Join(",",
            Convoy("old", "2026-01-01T10:00:00Z", "2026-01-01T12:00:00Z"),
            Convoy("late", "2026-06-02T10:00:00Z", "2026-06-02T12:00:00Z"),
            Convoy("soon", "2026-06-01T10:00:00", "2026-06-01T12:00:00"),
            Convoy("other", "2026-05-01T10:00:00Z", "2026-05-01T12:00:00Z", mine: false),
            Convoy("gone", "2026-05-01T10:00:00Z", "2026-07-01T12:00:00Z", state: "cancelled"),
            Convoy("bad", "yesterday", "2026-07-01T12:00:00Z")) + "]}";
        Assert.True(book.Handle(json));
        Assert.Equal(5, book.Convoys.Count);
        var member = Assert.Single(book.Convoys[0].Members);
        Assert.Equal(new ConvoyMember("Eva", new ChatVtc("X", "Xen", null)), member);
        Assert.Equal("soon", book.NextMine(DateTimeOffset.Parse("2026-03-01T00:00:00Z"))?.Id);
        Assert.Null(book.NextMine(DateTimeOffset.Parse("2026-08-01T00:00:00Z")));

        Assert.True(book.Handle("""{"t":"convoy.error"}"""));
        Assert.Equal("other", book.Error);
        Assert.Equal(5, book.Convoys.Count);
        Assert.True(book.Handle(null));
        Assert.Empty(book.Convoys);
        Assert.False(book.Handle(null));
    }

    [Fact]
    public void Contracts_DropIncompleteRows_KeepBoardOnBadFrame_AndReset()
    {
        var book = new ContractBook();
        Assert.True(book.Handle("""{"t":"contracts","contracts":[{"id":"a","title":"A"},{"id":"","title":"B"},{"title":"C"},5]}"""));
        Assert.Equal("a", Assert.Single(book.Contracts).GetProperty("id").GetString());
        Assert.False(book.Handle("""{"t":"contracts","contracts":{}}"""));
        Assert.False(book.Handle("nope"));
        Assert.Single(book.Contracts);
        Assert.True(book.Handle("""{"t":"contract.error","reason":"full"}"""));
        Assert.True(book.Handle("""{"t":"contract.error","reason":"full"}"""));
        Assert.Equal(2, book.ErrorCount);
        Assert.True(book.Handle(null));
        Assert.False(book.Available);
        Assert.Equal("full", book.Error);
        Assert.False(book.Handle(null));
    }

    [Fact]
    public void Economy_SnapshotThenPushes_IgnoresEarlyRepeatedAndBalanceless()
    {
        var book = new EconomyBook();
        const string entry = """{"t":"economy.entry","balance":150,"entry":{"id":3,"kind":"fine","amount":-50,"at":"now"}}""";
        Assert.False(book.Handle(entry));       // before any snapshot
        Assert.False(book.Handle("""{"t":"economy","entries":[]}"""));
        Assert.True(book.Handle("""{"t":"economy","balance":200,"entries":[{"id":2,"kind":"pay","amount":100},{"id":1,"kind":"","amount":5},{"id":0.5,"kind":"x","amount":1}]}"""));
        Assert.Equal(200, book.Balance);
        Assert.Single(book.Entries);
        Assert.True(book.Handle(entry));
        Assert.False(book.Handle(entry.Replace("150", "999")));
        Assert.Equal(150, book.Balance);
        Assert.Equal([3L, 2L], book.Entries.Select(e => e.Id));

        for (var i = 10; i < 10 + EconomyBook.MaxShown; i++)
            book.Handle($$$"""{"t":"economy.entry","balance":1,"entry":{"id":{{{i}}},"kind":"k","amount":1}}""");
        Assert.Equal(EconomyBook.MaxShown, book.Entries.Count);
        Assert.Equal(10 + EconomyBook.MaxShown - 1, book.Entries[0].Id);

        Assert.True(book.Handle(null));
        Assert.Equal(0, book.Balance);
        Assert.Empty(book.Entries);
        Assert.False(book.Handle(null));
    }
}
