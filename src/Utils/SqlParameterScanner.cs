/*
 * Walks the SQL once, one character at a time, and records the offset of each standalone ? marker.
 * A quote starts a string that is skipped up to the next unescaped matching quote, and an
 * unterminated string consumes the rest. A backslash outside strings skips the following
 * character. "??" is consumed as a pair and records nothing. Example: "a = ? AND b = '?' AND c =
 * ??" yields [4].
 */
namespace ZalleZo.LocalApp.Utils;

/// <summary>
/// Scans SQL and finds all ? (question marks) not part of strings or escaped strings.
/// It doesn't support nested escaped strings for example \"My \"string\"\"
/// </summary>
public class SqlParameterScanner
{
    private readonly string sql;
    private int currentIndex = 0;
    /// <summary>
    /// Offset of the character just taken by advance, so a recorded position points at the ? itself
    /// rather than the character after it.
    /// </summary>
    private int currentTokenIndex = 0;
    private List<int> parameters = new();

    public SqlParameterScanner(string sql)
    {
        this.sql = sql;
    }

    public List<int> Scan()
    {
        parameters = new List<int>();

        while (!reachedEnd())
        {
            currentTokenIndex = currentIndex;
            var current = advance();

            switch (current)
            {
                case '"' or '\'':
                    scanString(current);
                    break;
                case '\\':
                    handleBackslash();
                    break;
                case '?':
                    handleQuestion();
                    break;
            }
        }

        return parameters;
    }

    private void handleBackslash()
    {
        if (reachedEnd()) return;

        advance();
    }

    private void scanString(char stringStart)
    {
        var escapeNext = false;
        while (!reachedEnd())
        {
            var current = advance();

            if (current == stringStart && !escapeNext)
            {
                return;
            }

            // An escaped backslash escapes nothing after it.
            if (current == '\\' && !escapeNext)
            {
                // A backslash makes the next character literal, so \' inside a '...' string does
                // not end it.
                escapeNext = true;
                continue;
            }
            
            escapeNext = false;
        }
    }

    private void handleQuestion()
    {
        // Example: in "x ?? y" the first ? sees another ? next, consumes it and records nothing.
        if (matchConsume('?')) return;

        parameters.Add(currentTokenIndex);
    }

    private bool reachedEnd()
    {
        return currentIndex >= sql.Length;
    }

    private bool matchConsume(char match)
    {
        if (!reachedEnd() && peek() == match)
        {
            advance();
            return true;
        }

        return false;
    }


    private char peek()
    {
        return sql[currentIndex];
    }

    private char advance()
    {
        return sql[currentIndex++];
    }
}
