/*
 * Sends database commands over the app's WebSocket to a PostgreSQL table reached through an ODBC
 * DSN, and tests the placeholder scanner and the parameterizer on their own. Each server test
 * signs in on its own port. Executing a stored query is a two-step exchange: the server first asks
 * for API credentials, and the test must answer before the query's reply arrives, which execute
 * handles. The unit tests build OdbcCommand objects directly and check the rewritten SQL, the
 * bound values and the error messages.
 */
using System.Data.Odbc;
using System.Net.WebSockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ZalleZo.LocalApp.Utils;

namespace ZalleZo.LocalApp.Tests;

/// <summary>
/// Against the PostgreSQL table of tests/data/items.sql, through the DSN of tests/data/odbc.ini.
/// </summary>
public class DatabaseTests : TestApp.ServerTest
{
    /// <summary>
    /// The messageType of database commands.
    /// </summary>
    private const int Database = 3;
    private const string Dsn = "gslocal_test";

    /// <summary>
    /// Runs a stored query: answers the server's request for API credentials, then gives the reply.
    /// </summary>
    private static async Task<JsonElement> execute(ClientWebSocket socket, string guid, long queryId, params object?[] parameters)
    {
        // eventType 1 runs a stored query; `@params` escapes the keyword so the JSON property is
        // named "params". This first reply is the server's messageType 0 request for credentials,
        // not the result.
        var request = await TestApp.Command(socket, Database, guid, new { eventType = 1, dsn = Dsn, queryId, @params = parameters });
        Assert.Equal(0, request.GetProperty("messageType").GetInt32());
        // Any bearer value works against the cloud stub, which only checks that an Authorization
        // header is present.
        var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer test" };
        // The acknowledgement echoes the request's guid so the server can pair it with the waiting
        // query. The reply returned here is the query result.
        return await TestApp.Request(socket, JsonSerializer.Serialize(new
        {
            messageType = 4,
            acknowledged = true,
            guid = request.GetProperty("guid").GetString(),
            data = new { headers },
        }));
    }

    /// <summary>
    /// Rows come back as JSON arrays, compared as raw text so that value order and nulls both
    /// count.
    /// </summary>
    private static string rowsOf(JsonElement reply) => reply.GetProperty("data").GetProperty("rows").GetRawText();

    [AvaloniaFact]
    public async Task Connect_OpensTheDsnOrAnswersTheDriversError()
    {
        // eventType 0 only opens the DSN. Success has a null error, while an unknown DSN passes
        // the ODBC driver's own message through.
        using var socket = await TestApp.SignInAndConnect(5701);
        var reply = await TestApp.Command(socket, Database, "d1", new { eventType = 0, dsn = Dsn });
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("error").ValueKind);
        Assert.Contains("Data source name not found", TestApp.ErrorOf(await TestApp.Command(socket, Database, "d2", new { eventType = 0, dsn = "no_such_dsn" })));
    }

    [AvaloniaFact]
    public async Task Execute_SelectsAndUpdatesWithBoundParameters()
    {
        using var socket = await TestApp.SignInAndConnect(5702);

        // Query 1 takes one id and returns columns id, name and qty; id 2 gives the single row for
        // pear.
        var select = await execute(socket, "e1", 1, 2);
        Assert.Equal("""["id","name","qty"]""", select.GetProperty("data").GetProperty("columns").GetRawText());
        Assert.Equal("""[[2,"pear",20]]""", rowsOf(select));
        // Query 2 takes an array, which the parameterizer expands into one placeholder per
        // element, so ids 1, 3 and 4 give three rows.
        Assert.Equal("""[[1,"apple"],[3,"plum"],[4,"fig"]]""", rowsOf(await execute(socket, "e2", 2, new[] { 1, 3, 4 })));

        // Query 3 with null and "plum" affects one row, and data is that count; the next select
        // shows qty stored as null.
        Assert.Equal(1, (await execute(socket, "e3", 3, null, "plum")).GetProperty("data").GetInt32());
        Assert.Equal("""[[3,"plum",null]]""", rowsOf(await execute(socket, "e4", 1, 3)));
    }

    [AvaloniaFact]
    public async Task Execute_BadParametersOrUnknownQuery_AnswerWithErrors()
    {
        using var socket = await TestApp.SignInAndConnect(5703);

        // Query 1 has one placeholder but gets two values, so the message reads one expected, two
        // given.
        Assert.Equal(LocalAppStr.ODBCQueryParameterCountException.ReplacePlaceholders(1, 2), TestApp.ErrorOf(await execute(socket, "x1", 1, 1, 2)));
        Assert.Equal(LocalAppStr.LocalQueryNotFound.ReplacePlaceholders(99), TestApp.ErrorOf(await execute(socket, "x2", 99)));
        Assert.Equal(LocalAppStr.ArraysMayNotBeNested, TestApp.ErrorOf(await execute(socket, "x3", 2, (object)new object[] { 1, new[] { 2 } })));
        Assert.Equal(LocalAppStr.ObjectsNotSupported, TestApp.ErrorOf(await execute(socket, "x4", 1, new { id = 1 })));
        // After four failed commands the same socket still runs a query, so errors don't break the
        // connection.
        Assert.Equal("""[[1,"apple",10]]""", rowsOf(await execute(socket, "x5", 1, 1)));
    }

    /// <summary>
    /// Each position is the character index of a placeholder. In "SELECT ? , ?" the marks sit at 7
    /// and 11. Marks inside quotes, after a backslash, doubled as ??, or after an unclosed quote
    /// are not counted.
    /// </summary>
    [Theory]
    [InlineData("SELECT ? , ?", new[] { 7, 11 })]
    [InlineData("a = '?' AND b = ?", new[] { 16 })]
    [InlineData("a = \"?\" AND b = ?", new[] { 16 })]
    [InlineData("a = 'it''s ?' AND b = ?", new[] { 22 })]
    [InlineData("a = 'x\\'?' AND b = ?", new[] { 19 })]
    [InlineData("a = 'x\\\\' AND b = ?", new[] { 18 })]
    [InlineData("a = \\? AND b = ?", new[] { 15 })]
    [InlineData("a ?? b AND c = ?", new[] { 15 })]
    [InlineData("a = 'unclosed ?", new int[0])]
    public void Scanner_FindsPlaceholdersOutsideStringsAndEscapes(string sql, int[] positions)
    {
        Assert.Equal(positions, new SqlParameterScanner(sql).Scan());
    }

    private static OdbcCommand parameterize(string sql, string parametersJson)
    {
        var command = new OdbcCommand();
        // Deserialising to object[] gives JsonElement values, which the parameterizer converts;
        // JSON numbers come out as decimals, as the expected 1m values show.
        new ODBCParameterizer(command, sql, JsonSerializer.Deserialize<object[]>(parametersJson)!).UpdateCommand(out _);
        return command;
    }

    [Fact]
    public void Parameterizer_ExpandsArraysAndBindsInOrder()
    {
        // [1,2,3] turns the first IN (?) into three marks, null binds as DBNull, and ["x"] keeps a
        // single mark, giving five values in order.
        var command = parameterize("a IN (?) AND b = ? AND c IN (?)", """[[1,2,3],null,["x"]]""");
        Assert.Equal("a IN (?,?,?) AND b = ? AND c IN (?)", command.CommandText);
        Assert.Equal(new object[] { 1m, 2m, 3m, DBNull.Value, "x" }, command.Parameters.Cast<OdbcParameter>().Select(p => p.Value));
    }

    [Theory]
    [InlineData("a = ?", """[[1,[2]]]""", "ArraysMayNotBeNested")]
    [InlineData("a = ?", """[{"b":1}]""", "ObjectsNotSupported")]
    public void Parameterizer_RefusesNestedArraysAndObjects(string sql, string parametersJson, string message)
    {
        // A plain Exception, not a subclass, carrying the resource text named by the case.
        var error = Assert.Throws<Exception>(() => parameterize(sql, parametersJson));
        Assert.Equal(LocalAppStr.ResourceManager.GetString(message), error.Message);
    }

    [Fact]
    public void Parameterizer_RefusesCountMismatch()
    {
        // The quoted '?' is not a placeholder, so one mark meets two values.
        var error = Assert.Throws<Exception>(() => parameterize("a = ? AND b = '?'", "[1,2]"));
        Assert.Equal(LocalAppStr.ODBCQueryParameterCountException.ReplacePlaceholders(1, 2), error.Message);
    }
}
