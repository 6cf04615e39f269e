/*
 * Binds JSON-derived values to an ODBC command that uses positional ? markers. The constructor
 * finds the marker offsets with SqlParameterScanner and requires exactly one value per marker.
 * UpdateCommand adds one parameter per value in marker order, and a JSON array value becomes a
 * comma-separated run of markers with one parameter per element. It then stores the rewritten SQL
 * in the command and returns a log line for each bound value. Values are reduced to string,
 * decimal, bool or DBNull.
 */
using System.Data.Odbc;
using System.Text.Json;

namespace ZalleZo.LocalApp.Utils;

public class ODBCParameterizer
{
    private readonly OdbcCommand command;

    private string sql;
    private readonly object[] parameters;
    /// <summary>
    /// Character offsets of each ? in sql. They are shifted as array values widen the text, so
    /// later offsets stay correct.
    /// </summary>
    private readonly List<int> currentParameterPositions;

    public ODBCParameterizer(OdbcCommand command, string sql, object[] parameters)
    {
        this.command = command;
        this.sql = sql;
        // A null parameter array counts as empty, so the SQL must then contain no markers.
        this.parameters = parameters ?? [];

        var sqlParameterScanner = new SqlParameterScanner(sql);
        currentParameterPositions = sqlParameterScanner.Scan();

        // Example: "a = ? AND b = ?" with one value fails here with counts 2 and 1.
        if (currentParameterPositions.Count != this.parameters.Length)
        {
            throw new Exception(StringUtils.ReplacePlaceholders(
                LocalAppStr.ODBCQueryParameterCountException,
                currentParameterPositions.Count, this.parameters.Length
            ));
        }
    }

    public void UpdateCommand(out List<string> paramsToLog)
    {
        paramsToLog = new List<string>();

        for (int index = 0; index < parameters.Length; index++)
        {
            if (parameters[index] is JsonElement jsonParameter && jsonParameter.ValueKind == JsonValueKind.Array)
            {
                var arrayIndex = 0;
                foreach (var item in jsonParameter.EnumerateArray())
                {
                    var primitiveParam = jsonParameterToPrimitive(item);
                    // ODBC binds ? markers by order, so adding parameters in marker order is what
                    // lines them up. The "index-arrayIndex" names only label them.
                    command.Parameters.AddWithValue($"{index}-{arrayIndex}", primitiveParam);
                    paramsToLog.Add(StringUtils.ReplacePlaceholders(LocalAppStr.ParameterIndexBlank, $"{index + 1}-{arrayIndex + 1}", primitiveToLog(primitiveParam)));
                    arrayIndex++;
                }

                // Example: the value [5,6,7] gives arrayIndex 3 and "?,?,?". An empty array gives
                // "", so the marker is simply removed.
                string replaceValue = string.Join(",", Enumerable.Repeat("?", arrayIndex));
                sql = sql
                    .Remove(currentParameterPositions[index], 1)
                    .Insert(currentParameterPositions[index], replaceValue);

                // As we have replaced a single ? with a bunch of ? we need to update all positions in the list.
                for (int newPositionIndex = index + 1; newPositionIndex < currentParameterPositions.Count; newPositionIndex++)
                {
                    // Example: with positions [10, 20] and an array of three at index 0,
                    // replaceValue is 5 characters long, so 20 becomes 24. An empty array shifts
                    // later positions back by one.
                    currentParameterPositions[newPositionIndex] += replaceValue.Length - 1;
                }

                continue;
            }
            
            {
                // Values that are not JsonElements, null included, are bound as DBNull.
                var primitiveParam = jsonParameterToPrimitive(parameters[index]);
                command.Parameters.AddWithValue(index.ToString(), primitiveParam);
                paramsToLog.Add(StringUtils.ReplacePlaceholders(LocalAppStr.ParameterIndexBlank, $"{index + 1}", primitiveToLog(primitiveParam)));
            }
        }

        command.CommandText = sql;
    }

    /// <summary>
    /// Converts JSON object to Primitive (string, decimal, bool) which DB accepts.
    /// Also prevents nested JSON object and nested JSON lists.
    /// </summary>
    private object jsonParameterToPrimitive(object param)
    {
        // JSON null and undefined values also fall through to DBNull.
        object primitive = DBNull.Value;
        if (param is JsonElement jsonParameter)
        {
            switch (jsonParameter.ValueKind)
            {
                case JsonValueKind.String:
                    primitive = jsonParameter.GetString()!;
                    break;
                case JsonValueKind.Number:
                    // GetDecimal throws a FormatException for numbers outside the decimal range.
                    primitive = jsonParameter.GetDecimal();
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    primitive = jsonParameter.GetBoolean();
                    break;
                case JsonValueKind.Array:
                    throw new Exception(LocalAppStr.ArraysMayNotBeNested);
                case JsonValueKind.Object:
                    throw new Exception(LocalAppStr.ObjectsNotSupported);
            }
        }

        return primitive;
    }

    private object primitiveToLog(object prim)
    {
        // Both null and DBNull are logged as the text NULL instead of an empty value.
        if (prim == null || prim == DBNull.Value)
        {
            return "NULL";
        }

        return prim;
    }
}
