/*
 * These tests drive the helper through Host: each test starts the helper, reads its JSON lines
 * with Next, answers prompts with Send, and ends by checking the final result line and the exit
 * code. Prompt, Success and Failure each take exactly one line from Host's single queue, so they
 * must be called in the order the helper prints. Success and Failure then also require stdout to
 * close and the process to exit with 0 or 1. Answers carry a promptId; the tests expect the
 * password prompt to be numbered 1 and the code prompt 2.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

/// <summary>
/// Needed because File.SetUnixFileMode in ToolPrinting is Unix-only, and Host starts the helper
/// under mono with LD_PRELOAD.
/// </summary>
[SupportedOSPlatform("linux")]
public class HelperTests {
    private const string Email = "user@example.com";
    private const string Password = "correct-horse";
    /// <summary>
    /// Six digits, matching the length rule that the test sending "12345" sees enforced.
    /// </summary>
    private const string Code = "123456";

    /// <summary>
    /// Anonymous-type members take their names from the variables, so Input("123456", 2) gives
    /// {"type":"input","value":"123456","promptId":2}.
    /// </summary>
    private static string Input(string value, int promptId) {
        return JsonSerializer.Serialize(new { type = "input", value, promptId });
    }

    /// <summary>
    /// Unlike Failure, this does not check the type field. Exit fails if any further line follows
    /// the result.
    /// </summary>
    private static void Success(Host host, string message) {
        JsonElement result = host.Next();
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal(message, result.GetProperty("message").GetString());
        Assert.Equal(0, host.Exit());
    }

    /// <summary>Reads the result line and the exit code, and checks ok false with this message.</summary>
    private static JsonElement Failure(Host host, string message) {
        JsonElement result = host.Next();
        Assert.Equal("result", result.GetProperty("type").GetString());
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal(message, result.GetProperty("message").GetString());
        // Exit code 1 is expected for every failure here: refused arguments, cancellation, a
        // closed channel and rejections.
        Assert.Equal(1, host.Exit());
        return result;
    }

    /// <summary>
    /// Only reads and checks the prompt. The caller must then Send an answer carrying the same
    /// promptId.
    /// </summary>
    private static void Prompt(Host host, string kind, int promptId) {
        JsonElement prompt = host.Next();
        Assert.Equal("prompt", prompt.GetProperty("type").GetString());
        Assert.Equal(kind, prompt.GetProperty("kind").GetString());
        Assert.Equal(promptId, prompt.GetProperty("promptId").GetInt32());
    }

    /// <summary>Answers the password prompt, so that the tool goes on to the code prompt.</summary>
    private static Host AtCodePrompt(string email) {
        Host host = Host.Login(email);
        Prompt(host, "password", 1);
        // The answer reuses promptId 1 from the prompt just read. Sending an older id later is
        // refused as stale (see the test at 128).
        host.Send(Input(Password, 1));
        Prompt(host, "code", 2);
        return host;
    }

    [Fact]
    public void StartArgumentsAreRefusedBeforeAnythingRuns() {
        // This path is absolute but absent, so only the existence check can fail. The other cases
        // are: no arguments, a relative path, and an address starting with a dash.
        string missing = Path.Combine(Host.Stubs, "missing.exe");
        var cases = new[] {
            (new string[0], "Не указан путь к программе или адрес Apple Account."),
            (new[] { "stubs/login-tool.exe", Email }, "Нужен абсолютный путь к программе входа."),
            (new[] { missing, Email }, "Программа входа не найдена."),
            (new[] { Path.Combine(Host.Stubs, "login-tool.exe"), "-" + Email }, "Введите адрес Apple Account."),
        };
        // Each refusal must come before any prompt, at stage initializing with reason
        // helper_process.
        foreach (var (arguments, message) in cases) {
            using Host host = new Host(Host.Root, arguments);
            JsonElement diagnostic = Failure(host, message).GetProperty("diagnostic");
            Assert.Equal("helper_process", diagnostic.GetProperty("reason").GetString());
            Assert.Equal("initializing", diagnostic.GetProperty("stage").GetString());
        }
    }

    [Fact]
    public void SelfTestRunsThroughThePseudoConsole() {
        using Host host = new Host(Host.Stubs, "--self-test");
        // Runs from the Stubs directory and expects a single success line, then exit code 0.
        Success(host, "Проверка ConPTY выполнена.");
    }

    [Fact]
    public void SignInAnswersThePasswordThenTheCode() {
        using Host host = AtCodePrompt(Email);
        host.Send(Input(Code, 2));
        Success(host, "Вход выполнен.");
    }

    [Fact]
    public void CancelStopsTheSession() {
        using (Host host = Host.Login(Email)) {
            Prompt(host, "password", 1);
            // A cancel message has no value or promptId. The diagnostic stage records that the
            // session was at the password prompt.
            host.Send("{\"type\":\"cancel\"}");
            JsonElement diagnostic = Failure(host, "Вход отменён.").GetProperty("diagnostic");
            Assert.Equal("password", diagnostic.GetProperty("stage").GetString());
            Assert.Equal("helper_process", diagnostic.GetProperty("reason").GetString());
        }
        using (Host host = Host.Login(Email)) {
            Prompt(host, "password", 1);
            // Closing stdin without sending JSON also ends the session, with its own message.
            host.CloseInput();
            Failure(host, "Вход отменён: интерфейс закрыл канал.");
        }
    }

    [Fact]
    public void ToolFailuresAreReported() {
        using (Host host = Host.Login(Email)) {
            Prompt(host, "password", 1);
            // The diagnostic records that a password prompt was shown and that the tool exited
            // with 1.
            host.Send(Input("wrong", 1));
            JsonElement diagnostic = Failure(host, "Apple не принял данные входа. Проверьте адрес и пароль.").GetProperty("diagnostic");
            Assert.Equal("credentials_rejected", diagnostic.GetProperty("reason").GetString());
            Assert.True(diagnostic.GetProperty("passwordPrompted").GetBoolean());
            Assert.Equal(1, diagnostic.GetProperty("exitCode").GetInt32());
        }
        using (Host host = AtCodePrompt(Email)) {
            // The code is well-formed, so it reaches the tool. The rejection then shows up both as
            // the top-level errorCode and as the diagnostic reason.
            host.Send(Input("000000", 2));
            JsonElement result = Failure(host, "Apple не принял код подтверждения. Запросите новый код и повторите вход вручную.");
            Assert.Equal("code_rejected", result.GetProperty("errorCode").GetString());
            Assert.Equal("verification_rejected", result.GetProperty("diagnostic").GetProperty("reason").GetString());
        }
        // For this address the accepted password still ends in reason account_locked.
        using (Host host = Host.Login("locked@example.com")) {
            Prompt(host, "password", 1);
            host.Send(Input(Password, 1));
            JsonElement result = Failure(host, "Apple отклонил вход: аккаунт отключён или заблокирован. Проверьте его состояние через Apple.");
            Assert.Equal("account_locked", result.GetProperty("diagnostic").GetProperty("reason").GetString());
        }
    }

    [Fact]
    public void AnswersThatBreakTheRulesStopTheSession() {
        using (Host host = AtCodePrompt(Email)) {
            host.Send(Input("12345", 2));
            Failure(host, "Код подтверждения должен содержать шесть цифр.");
        }
        using (Host host = AtCodePrompt(Email)) {
            // Answers the open code prompt (id 2) with id 1.
            host.Send(Input(Code, 1));
            Failure(host, "Этот запрос входа уже устарел. Повторите вход вручную.");
        }
        using (Host host = Host.Login(Email)) {
            Prompt(host, "password", 1);
            // A numeric type field makes the message malformed, even though the value is correct.
            host.Send("{\"type\":1,\"value\":\"correct-horse\"}");
            Failure(host, "Некорректное сообщение интерфейса.");
        }
    }

    /// <summary>Runs a tool that prints these lines and exits with this code.</summary>
    private static JsonElement ToolPrinting(int exitCode, params string[] lines) {
        // Writes a shell script named tool.exe that prints each line and exits with the given
        // code. For example, (1, "a", "b") yields printf '%s\n' 'a' 'b' then exit 1. Lines must
        // not contain a single quote, since each is wrapped in one.
        string folder = Directory.CreateTempSubdirectory("conptyhost-").FullName;
        try {
            string tool = Path.Combine(folder, "tool.exe");
            File.WriteAllText(tool, "#!/bin/sh\nprintf '%s\\n' " + string.Join(" ", Array.ConvertAll(lines, line => "'" + line + "'")) + "\nexit " + exitCode + "\n");
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using Host host = new Host(folder, tool, Email);
            JsonElement result = host.Next();
            // The helper is expected to exit with 1 even when the tool exits 0.
            Assert.Equal(1, host.Exit());
            return result;
        } finally {
            // Runs even when an assertion throws, so the temporary folder never outlives the test.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ToolOutputIsClassified() {
        // The status number is expected to be parsed out of the tool's text into httpStatus.
        JsonElement diagnostic = ToolPrinting(1, "bag request failed: 503").GetProperty("diagnostic");
        Assert.Equal("apple_service", diagnostic.GetProperty("reason").GetString());
        Assert.Equal(503, diagnostic.GetProperty("httpStatus").GetInt32());
        diagnostic = ToolPrinting(1, "WinHttpSendRequest failed: 12007").GetProperty("diagnostic");
        Assert.Equal("network_dns", diagnostic.GetProperty("reason").GetString());
        // The tool exits 0 and prints success JSON, yet the warning line alone makes the helper
        // report a failure at stage storage.
        JsonElement result = ToolPrinting(0, "Warning: could not save account", "{\"success\":true}");
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("Apple подтвердил вход, но программа не смогла сохранить аккаунт.", result.GetProperty("message").GetString());
        Assert.Equal("storage", result.GetProperty("diagnostic").GetProperty("stage").GetString());
        Assert.Equal("session_storage", result.GetProperty("diagnostic").GetProperty("reason").GetString());
    }
}
