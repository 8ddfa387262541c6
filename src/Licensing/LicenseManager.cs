/*
 * Coordinates license activation, the cached license and failure reporting. LicenseManager drives
 * an ILicenseClient for activation and an ILicenseStore for persistence. It keeps the active
 * license in CurrentLicense and the last cache problem in LastCacheFailure. Each reported failure
 * is a LicenseException whose code selects a user-facing description in LicenseFailures, which
 * also maps HTTP statuses, exception chains and server messages to codes. LicenseDiagnostics turns
 * a LicenseException into a multi-line support report, masks personal data in server reasons and
 * appends reports to a daily log file.
 */
using KeyAuth;
using Licensing.Model;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Licensing
{
    public class LicenseManager
    {
        private readonly ILicenseClient _client;
        private readonly ILicenseStore _store;
        /// <summary>
        /// Lets one LoginAsync run at a time. A second caller waits until the first has saved or
        /// failed, so two activations never overlap.
        /// </summary>
        private readonly SemaphoreSlim _activationGate = new SemaphoreSlim(1, 1);

        // Propriedade pública para aceder aos perfis da KeyAuth
        public api KeyAuthApp { get; private set; }

        /// <summary>A licença atualmente disponível em memória. Null quando não há licença.</summary>
        public LicenseInfo CurrentLicense { get; private set; }

        /// <summary>
        /// A última falha registrada ao tentar ler o cache (não é exceção). Útil para
        /// notificações não-bloqueantes: TryLoadCachedLicense engole a exceção para
        /// retornar null (sem licença), mas registra o motivo aqui para que a ViewModel
        /// possa diferenciar "cache corrompido" de "sem licença" sem expor exceções corporativas.
        /// </summary>
        public LicenseException LastCacheFailure { get; private set; }

        public LicenseManager(LicenseConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            // The client and KeyAuthApp share this one api instance.
            KeyAuthApp = new api(
                name: config.AppName,
                ownerid: config.OwnerId,
                version: config.Version
            );
            _client = new KeyAuthLicenseClient(KeyAuthApp);
            _store = new RegistryLicenseStore(config);
        }

        /// <summary>Construtor interno para testes com dependências simuladas.</summary>
        internal LicenseManager(ILicenseClient client, ILicenseStore store)
        {
            // This constructor leaves KeyAuthApp null and does not check its arguments for null.
            _client = client;
            _store = store;
        }

        // Método seguro para ser chamado pela ViewModel
        public async Task<bool> InitAsync()
        {
            // Exceptions from initialization propagate unchanged. True is returned only after
            // initialization completes.
            await _client.InitializeAsync();
            return true;
        }

        public async Task<bool> LoginAsync(string key)
        {
            await _activationGate.WaitAsync();
            try
            {
                // Initialization is repeated on every login attempt inside the gate, so activation
                // does not depend on InitAsync having been called first.
                await _client.InitializeAsync();
                // Surrounding whitespace is removed from the key before it is sent.
                var info = await _client.ActivateAsync(key.Trim());
                // Both checks run before anything is saved, so a rejected or expired answer leaves
                // the stored license and CurrentLicense untouched.
                if (info == null || !info.IsValid)
                    throw new LicenseException(LicenseFailureCode.InvalidResponse);

                // An expiry exactly equal to the current UTC time already counts as expired.
                if (info.ExpiresAt <= DateTime.UtcNow)
                    throw new LicenseException(LicenseFailureCode.Expired);

                // Saving comes before updating memory. If Save throws, CurrentLicense and
                // LastCacheFailure keep their previous values, and the finally block still
                // releases the gate.
                _store.Save(info);
                CurrentLicense = info;
                LastCacheFailure = null;

                return true;
            }
            finally { _activationGate.Release(); }
        }

        public void Logout()
        {
            // Same ordering as login: if removal throws, the in-memory license and failure stay as
            // they were.
            _store.Remove();
            CurrentLicense = null;
            LastCacheFailure = null;
        }

        /// <summary>
        /// Tenta carregar a licença do cache (registry) sem chamar a API.
        /// Atualiza CurrentLicense se a licença estiver válida e dentro do prazo.
        /// </summary>
        /// <returns>A LicenseInfo carregada ou null se não houver licença válida em cache.</returns>
        public LicenseInfo TryLoadCachedLicense()
        {
            // State is cleared first, so every path that returns null, including an empty cache,
            // leaves CurrentLicense null.
            CurrentLicense = null;
            // The previous code is kept only to suppress repeated logging. If two calls in a row
            // both fail with CacheExpired, only the first writes a diagnostic.
            var previousFailure = LastCacheFailure?.Code;
            LastCacheFailure = null;
            try
            {
                var info = _store.Load();
                // An empty cache is not a failure: null is returned and LastCacheFailure stays
                // null.
                if (info == null) return null;

                // Invalid and expired cached data are thrown with distinct codes so
                // LastCacheFailure can tell them apart. Both end in the catch below.
                if (!info.IsValid)
                    throw new LicenseException(LicenseFailureCode.CacheRead);

                if (info.ExpiresAt <= DateTime.UtcNow)
                    throw new LicenseException(LicenseFailureCode.CacheExpired);

                CurrentLicense = info;
                return info;
            }
            catch (Exception error)
            {
                // Codes raised above are kept as they are. Any other error from the store is
                // wrapped as CacheRead, with the original as the inner exception.
                var failure = error as LicenseException
                    ?? new LicenseException(LicenseFailureCode.CacheRead, error);
                LastCacheFailure = failure;
                // A diagnostic is recorded when the code differs from the previous one, including
                // when there was no previous failure. The text Record returns is not used here.
                if (previousFailure != LastCacheFailure.Code)
                    LicenseDiagnostics.Record(LastCacheFailure, "leitura da licença salva");
                return null;
            }
        }
    }

    /// <summary>Falha com uma ação prática e contexto técnico preservado.</summary>
    public sealed class LicenseException : Exception
    {
        public LicenseFailureCode Code { get; }
        public int? HttpStatus { get; internal set; }
        internal SslPolicyErrors? CertificateErrors { get; set; }
        internal long? ClockDifferenceSeconds { get; set; }
        internal string Operation { get; set; }
        internal DateTime? RequestStartedUtc { get; set; }
        internal DateTime? RequestFinishedUtc { get; set; }
        internal long? RequestDurationMilliseconds { get; set; }
        internal DateTime? VerificationUtc { get; set; }
        internal DateTime? SignedResponseUtc { get; set; }
        internal DateTime? HttpDateUtc { get; set; }
        internal bool SignatureVerified { get; set; }
        internal string ServerReason { get; set; }

        /// <summary>
        /// The base message is always the description for the code, so Message never carries the
        /// inner exception's text. The internal diagnostic properties stay empty until set
        /// afterwards through their internal setters.
        /// </summary>
        public LicenseException(LicenseFailureCode code, Exception inner = null, int? httpStatus = null)
            : base(LicenseFailures.Describe(code), inner)
        {
            Code = code;
            HttpStatus = httpStatus;
        }
    }

    internal static class LicenseFailures
    {
        /// <summary>
        /// Maps each failure code to the Portuguese text shown to the user. Codes without a case
        /// here, such as Unexpected, get the default text.
        /// </summary>
        internal static string Describe(LicenseFailureCode code)
        {
            switch (code)
            {
                case LicenseFailureCode.Dns:
                    return "Não foi possível localizar keyauth.win pelo DNS. " +
                        "Peça à TI para verificar a resolução desse domínio na rede da empresa.";
                case LicenseFailureCode.ProxyDns:
                    return "O endereço do proxy não pôde ser localizado. " +
                        "Peça à TI para conferir a configuração de proxy do Windows.";
                case LicenseFailureCode.ProxyAuthentication:
                    return "O proxy exige autenticação (HTTP 407). A conta Windows atual não foi aceita. " +
                        "Peça à TI para liberar o acesso do AutoCAD a keyauth.win.";
                case LicenseFailureCode.Connection:
                    return "Não foi possível estabelecer a conexão com keyauth.win. Pode haver bloqueio de " +
                        "firewall, proxy ou indisponibilidade da rede. Peça à TI para verificar o acesso HTTPS pela porta 443.";
                case LicenseFailureCode.Timeout:
                    return "O servidor de licenças não respondeu em até 45 segundos. A rede ou o proxy pode " +
                        "estar lento ou bloqueando a conexão. Aguarde e tente novamente; se persistir, consulte a TI.";
                case LicenseFailureCode.Certificate:
                    return "O Windows não conseguiu validar a conexão segura. Pode haver certificado " +
                        "corporativo não confiável, nome de certificado incorreto ou incompatibilidade TLS. " +
                        "Peça à TI para verificar o certificado e a inspeção HTTPS de keyauth.win.";
                case LicenseFailureCode.AccessDenied:
                    return "O acesso foi negado por uma resposta HTTP 401/403. O bloqueio pode vir do serviço " +
                        "ou de um intermediário da rede. Envie o diagnóstico ao suporte e peça à TI para verificar keyauth.win.";
                case LicenseFailureCode.RateLimit:
                    return "O serviço limitou as tentativas (HTTP 429). Aguarde alguns minutos antes de tentar novamente.";
                case LicenseFailureCode.ServiceUnavailable:
                    return "O serviço ou um intermediário retornou uma falha HTTP 5xx. Tente novamente mais tarde. " +
                        "Se persistir somente na empresa, consulte a TI.";
                case LicenseFailureCode.HttpResponse:
                    return "Foi recebida uma resposta HTTP inesperada. Copie o diagnóstico, que contém o status HTTP, e envie ao suporte.";
                case LicenseFailureCode.Redirect:
                    return "A conexão foi redirecionada para outro endereço. Pode haver um portal de autenticação " +
                        "ou bloqueio na rede. Peça à TI para verificar o acesso direto ao serviço de licenças.";
                case LicenseFailureCode.UnsignedResponse:
                    return "A resposta não contém os dados de assinatura esperados. Pode ser uma página de " +
                        "bloqueio ou autenticação, ou um proxy removendo os cabeçalhos do serviço. Peça à TI para " +
                        "verificar a resposta de keyauth.win.";
                case LicenseFailureCode.InvalidSignature:
                    return "A assinatura da resposta é inválida ou está malformada. A ativação foi interrompida " +
                        "para proteger a licença. Envie o diagnóstico ao suporte; a TI deve verificar se algum " +
                        "intermediário altera a resposta.";
                case LicenseFailureCode.Clock:
                    // The five-minute tolerance in this text matches the 300 seconds that Format
                    // prints.
                    return "A resposta assinada está fora da tolerância de 5 minutos em relação ao relógio deste " +
                        "computador. Clique em Copiar diagnóstico e envie o texto ao suporte para verificarmos os " +
                        "horários e o tempo da conexão.";
                case LicenseFailureCode.InvalidResponse:
                    return "O serviço retornou dados de licença incompletos ou em formato inesperado. Copie o diagnóstico e envie ao suporte.";
                case LicenseFailureCode.Application:
                    return "A resposta não corresponde à configuração deste aplicativo. Solicite ao suporte a verificação da versão instalada e da configuração na KeyAuth.";
                case LicenseFailureCode.InvalidKey:
                    return "A chave de licença não foi aceita. Confira a chave recebida e, se o problema continuar, entre em contato com o suporte.";
                case LicenseFailureCode.Expired:
                    return "A licença está expirada. Entre em contato com o suporte para renovar.";
                case LicenseFailureCode.Banned:
                    return "O serviço informou que a licença ou o usuário está bloqueado. Entre em contato com o suporte.";
                case LicenseFailureCode.AccountMismatch:
                    return "A licença está vinculada a outra identificação Windows. Use a mesma conta utilizada na ativação ou solicite ao suporte a revisão do vínculo. Executar com outra conta administrativa pode causar essa diferença.";
                case LicenseFailureCode.VpnBlocked:
                    return "O serviço recusou a conexão por identificar VPN ou proxy. Isso também pode envolver a saída de internet da empresa. Peça ao suporte para revisar a política da KeyAuth com a TI.";
                case LicenseFailureCode.HashMismatch:
                    return "O serviço recusou a identificação do executável. Envie ao suporte a versão do AutoCAD/Civil 3D para conferir a regra Hash Check na KeyAuth.";
                case LicenseFailureCode.VersionMismatch:
                    return "Esta versão do aplicativo não foi aceita pelo serviço. Solicite ao suporte o instalador atualizado.";
                case LicenseFailureCode.Session:
                    return "A sessão de ativação expirou ou não foi aceita. Tente ativar novamente para abrir uma nova sessão.";
                case LicenseFailureCode.Rejected:
                    return "O serviço não autorizou a ativação. A conexão foi realizada, mas a causa não pôde ser classificada com segurança. Envie o diagnóstico ao suporte para consultar os registros da KeyAuth.";
                case LicenseFailureCode.CacheWrite:
                    return "A licença foi validada, mas não foi possível salvá-la no perfil Windows. A ativação não foi concluída. Peça à TI para verificar as permissões do registro do usuário e a proteção do perfil.";
                case LicenseFailureCode.CacheRead:
                    return "Não foi possível ler a licença salva no perfil Windows. Peça à TI para verificar as permissões do registro do usuário ou tente ativar novamente.";
                case LicenseFailureCode.CacheRemove:
                    return "Não foi possível remover a licença salva. Peça à TI para verificar as permissões do registro do usuário antes de tentar novamente.";
                case LicenseFailureCode.CacheProtection:
                    return "Não foi possível abrir os dados protegidos da licença. O perfil Windows pode ter mudado ou os dados podem estar danificados. Use a conta original ou ative novamente com ajuda do suporte.";
                case LicenseFailureCode.CacheExpired:
                    return "A licença salva está expirada. Conecte-se ao serviço e ative novamente se a licença já foi renovada.";
                default:
                    return "Ocorreu uma falha inesperada durante a ativação. Copie o diagnóstico e envie ao suporte para identificar a etapa que falhou.";
            }
        }

        internal static LicenseException FromHttp(int status)
        {
            // The tests run in this order, so 407 and 429 are caught before the ranges. For
            // example, 302 gives Redirect, 503 gives ServiceUnavailable, and 404 or any other
            // unlisted status, even 200, gives HttpResponse.
            var code = status == 407 ? LicenseFailureCode.ProxyAuthentication
                : status == 429 ? LicenseFailureCode.RateLimit
                : status == 401 || status == 403 ? LicenseFailureCode.AccessDenied
                : status >= 500 ? LicenseFailureCode.ServiceUnavailable
                : status >= 300 && status < 400 ? LicenseFailureCode.Redirect
                : LicenseFailureCode.HttpResponse;
            // The status is kept in HttpStatus so the diagnostic report can print it.
            return new LicenseException(code, httpStatus: status);
        }

        internal static LicenseException FromException(Exception error)
        {
            // Walks from the outer exception inward and stops at the first recognised one. For
            // example, a WebException with NameResolutionFailure wrapped in another exception
            // yields Dns.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                // An existing LicenseException anywhere in the chain is returned as is, keeping
                // its code and diagnostic properties.
                if (current is LicenseException license) return license;
                // New exceptions wrap the outermost error, not the inner one that matched, so the
                // report's exception chain still starts at the original exception.
                if (current is AuthenticationException) return new LicenseException(LicenseFailureCode.Certificate, error);
                // TaskCanceledException is treated as a timeout, so a cancellation is also
                // reported as Timeout.
                if (current is TimeoutException || current is TaskCanceledException)
                    return new LicenseException(LicenseFailureCode.Timeout, error);

                if (current is WebException web)
                {
                    // A WebException that carries an HTTP response is classified by its status
                    // code alone, ignoring web.Status. FromHttp only supplies the code and status,
                    // and the result is rebuilt so the original error is attached.
                    if (web.Response is HttpWebResponse response)
                    {
                        var failure = FromHttp((int)response.StatusCode);
                        return new LicenseException(failure.Code, error, failure.HttpStatus);
                    }

                    // WebException statuses not listed here fall through, and the walk continues
                    // with the inner exception.
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                            return new LicenseException(LicenseFailureCode.Dns, error);
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return new LicenseException(LicenseFailureCode.ProxyDns, error);
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return new LicenseException(LicenseFailureCode.Certificate, error);
                        case WebExceptionStatus.Timeout:
                            return new LicenseException(LicenseFailureCode.Timeout, error);
                    }
                }

                if (current is SocketException socket && (socket.SocketErrorCode == SocketError.HostNotFound
                    || socket.SocketErrorCode == SocketError.NoData))
                    return new LicenseException(LicenseFailureCode.Dns, error);
            }

            // Only the outermost type is checked after the walk. An HttpRequestException whose
            // inner SocketException is ConnectionRefused becomes Connection, while an unrelated
            // exception becomes Unexpected.
            bool communication = error is HttpRequestException || error is WebException || error is SocketException;
            return new LicenseException(communication ? LicenseFailureCode.Connection : LicenseFailureCode.Unexpected, error);
        }

        internal static LicenseException FromServer(string message)
        {
            // Matching is case-insensitive because the text is lowered first. A null message is
            // treated as empty and ends in Rejected.
            var text = (message ?? "").ToLowerInvariant();
            // The first match wins, so order matters. "HWID mismatch, license expired" maps to
            // AccountMismatch, and "invalidver" is tested before the general invalid-key rule.
            // "Invalid license key" has none of the earlier keywords and maps to InvalidKey.
            return new LicenseException(
                text.Contains("hwid") ? LicenseFailureCode.AccountMismatch
                : text.Contains("invalidver") ? LicenseFailureCode.VersionMismatch
                : text.Contains("hash") ? LicenseFailureCode.HashMismatch
                : text.Contains("vpn") || text.Contains("proxy") ? LicenseFailureCode.VpnBlocked
                : text.Contains("session") ? LicenseFailureCode.Session
                : text.Contains("banned") || text.Contains("blacklist") ? LicenseFailureCode.Banned
                : text.Contains("expired") || text.Contains("no active subscription") ? LicenseFailureCode.Expired
                : (text.Contains("invalid") && (text.Contains("key") || text.Contains("license"))) || text.Contains("key not found") ? LicenseFailureCode.InvalidKey
                : LicenseFailureCode.Rejected);
        }
    }

    internal static class LicenseDiagnostics
    {
        /// <summary>
        /// Serialises log writes between threads of this process.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Assignable, so the destination can be replaced. By default it writes through TryWrite
        /// into a Licensing\Logs folder under LocalApplicationData.
        /// </summary>
        internal static Func<string, bool> Persist = text => TryWrite(text, Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "RenreBex", "Licensing", "Logs"));

        /// <summary>
        /// Builds the report one line per fact. Most optional values are left out when absent, but
        /// HTTP always gets a line, showing "não disponível" when no status is known.
        /// </summary>
        internal static string Format(LicenseException failure, string stage)
        {
            var assembly = typeof(LicenseDiagnostics).Assembly;
            var text = new StringBuilder();
            // The first 12 hex characters of a new GUID give each report a short identifier that
            // can be quoted to support.
            text.AppendLine("Diagnóstico RenreBex - " + Guid.NewGuid().ToString("N").Substring(0, 12));
            text.AppendLine("UTC: " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            text.AppendLine("Etapa: " + stage);
            text.AppendLine("Formato do diagnóstico: 3 / tolerância de relógio (segundos): " + 300);
            if (failure.Operation != null) text.AppendLine("Operação da API: " + failure.Operation);
            text.AppendLine("Código: " + failure.Code);
            if (failure.ServerReason != null)
                text.AppendLine("Motivo informado pela KeyAuth (dados sensíveis ocultados): " + failure.ServerReason);
            text.AppendLine("HTTP: " + (failure.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "não disponível"));
            if (failure.CertificateErrors.HasValue) text.AppendLine("TLS: " + failure.CertificateErrors.Value);
            if (failure.ClockDifferenceSeconds.HasValue)
                text.AppendLine("Relógio local menos timestamp assinado (segundos): "
                    + failure.ClockDifferenceSeconds.Value);
            AppendUtc(text, "Início da requisição UTC", failure.RequestStartedUtc);
            AppendUtc(text, "Fim da requisição UTC (resposta ou falha)", failure.RequestFinishedUtc);
            AppendUtc(text, "Relógio local na verificação UTC", failure.VerificationUtc);
            AppendUtc(text, "Timestamp assinado UTC", failure.SignedResponseUtc);
            if (failure.SignatureVerified) text.AppendLine("Assinatura da resposta: válida");
            if (failure.RequestDurationMilliseconds.HasValue)
                text.AppendLine("Duração da requisição (ms, cronômetro independente do relógio): "
                    + failure.RequestDurationMilliseconds.Value);
            // Compares the wall-clock elapsed time with the stopwatch duration. A start of
            // 10:00:00.000 and a finish of 10:00:02.500, with 2000 ms measured, prints 500.
            if (failure.RequestStartedUtc.HasValue && failure.RequestFinishedUtc.HasValue
                && failure.RequestDurationMilliseconds.HasValue)
                text.AppendLine("Variação do relógio durante a requisição (ms): "
                    + ((failure.RequestFinishedUtc.Value - failure.RequestStartedUtc.Value).TotalMilliseconds
                    - failure.RequestDurationMilliseconds.Value).ToString("F0", CultureInfo.InvariantCulture));
            AppendUtc(text, "HTTP Date UTC (não assinado; apenas diagnóstico)", failure.HttpDateUtc);
            // Positive when the unsigned HTTP Date header is later than the signed timestamp,
            // shown in whole seconds by the F0 format.
            if (failure.SignedResponseUtc.HasValue && failure.HttpDateUtc.HasValue)
                text.AppendLine("HTTP Date menos timestamp assinado (segundos): "
                    + (failure.HttpDateUtc.Value - failure.SignedResponseUtc.Value).TotalSeconds
                        .ToString("F0", CultureInfo.InvariantCulture));
            if (failure.Code == LicenseFailureCode.Clock)
                text.AppendLine("Suporte: comparar o desvio, a duração e os horários acima; este registro não " +
                    "identifica sozinho qual relógio está incorreto.");
            text.AppendLine("Destino: https://keyauth.win/api/1.3/");
            text.AppendLine("Proxy: configuração do Windows / conta atual");
            text.AppendLine("DLL: " + assembly.GetName().Version + " / " + assembly.ManifestModule.ModuleVersionId);
            text.AppendLine("Versão do arquivo: " + ((AssemblyFileVersionAttribute)Attribute
                .GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute)))?.Version);

            // Lists the report's own exception first, then each inner one, with HResult as eight
            // hex digits and the status of network exception types.
            for (Exception current = failure; current != null; current = current.InnerException)
            {
                text.AppendLine("Exceção: " + current.GetType().Name + " / 0x" + current.HResult.ToString("X8", CultureInfo.InvariantCulture));
                if (current is WebException web) text.AppendLine("Rede: " + web.Status);
                if (current is SocketException socket) text.AppendLine("Socket: " + socket.SocketErrorCode);
            }
            return text.ToString();
        }

        private static void AppendUtc(StringBuilder text, string label, DateTime? value)
        {
            if (value.HasValue)
                text.AppendLine(label + ": " + value.Value.ToString("O", CultureInfo.InvariantCulture));
        }

        internal static string SanitizeServerReason(string message, NameValueCollection request)
        {
            // Blank input and input over 16384 characters get placeholders and never reach the
            // regular expressions.
            if (string.IsNullOrWhiteSpace(message)) return "[servidor não informou o motivo]";
            if (message.Length > 16384) return "[motivo omitido: tamanho excessivo]";
            try
            {
                var text = message;
                // Collects the request's values for sensitive fields in raw, URL-escaped and
                // HTML-encoded forms. They are sorted longest first so a longer value is replaced
                // before a shorter one contained in it.
                var values = new[] { "key", "hwid", "sessionid", "token", "password", "username", "ownerid", "name", "code" }
                    .Select(field => request[field])
                    .Where(value => !string.IsNullOrEmpty(value))
                    .SelectMany(value => new[] { value, Uri.EscapeDataString(value), WebUtility.HtmlEncode(value) })
                    .Distinct()
                    .OrderByDescending(value => value.Length)
                    .ToArray();
                // Skipped when no field has a value, because an empty alternation would match at
                // every position.
                if (values.Length > 0)
                    text = Redact(text, string.Join("|", values.Select(Regex.Escape)));

                // Masks URLs, e-mail addresses, Windows SIDs, dotted IPv4 addresses and
                // colon-separated IPv6-like text.
                text = Redact(text, @"https?://\S+|[\w.+-]+@[\w.-]+\.[a-z]{2,}|\bS-\d+(?:-\d+)+\b|\b(?:\d{1,3}\.){3}\d{1,3}\b|(?<!\w)(?:[0-9a-f]{0,4}:){2,}[0-9a-f:.%]+\b");
                // Masks the whole name-and-value pair for credential-like names joined by colon or
                // equals. Quoted values are taken up to the closing quote.
                text = Redact(text, @"\b(?:key|license|session(?:id)?|token|password|username|email|hwid|ip)\s*[:=]\s*(?:""[^""]*""|'[^']*'|[^\s,;]+)");
                // The final pass masks any double-quoted text and any run of 24 or more token-like
                // characters, such as hashes or tokens.
                text = Redact(text, @"""[^""]*""|\b[a-z0-9_+=/-]{24,}\b");
                // Control, format, line-separator and paragraph-separator characters collapse to
                // single spaces, so the reason stays on one report line.
                text = Regex.Replace(text, @"[\p{Cc}\p{Cf}\p{Zl}\p{Zp}]+", " ").Trim();
                // Capped at 512 characters plus a marker. A 600-character result keeps its first
                // 512.
                return text.Length > 512 ? text.Substring(0, 512) + " [truncado]" : text;
            }
            catch
            {
                // Any error, including a regex timeout, yields a placeholder instead of the
                // unmasked message.
                return "[motivo omitido: não foi possível ocultar dados sensíveis]";
            }
        }

        private static string Redact(string text, string pattern)
        {
            // Each pattern gets 250 ms. Going over throws RegexMatchTimeoutException, which
            // reaches the catch in SanitizeServerReason.
            return Regex.Replace(text, pattern, "[oculto]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        }

        /// <summary>
        /// Returns the report plus a closing sentence that says whether it was saved, so the text
        /// can still be shown or copied when writing failed. Format ends every line with a newline,
        /// so that sentence starts on its own line.
        /// </summary>
        internal static string Record(LicenseException failure, string stage)
        {
            var diagnostic = Format(failure, stage);
            bool persisted;
            // A Persist delegate that throws is treated the same as one that returns false.
            try { persisted = Persist(diagnostic); }
            catch { persisted = false; }
            return diagnostic + (persisted
                ? "Registro salvo em %LOCALAPPDATA%\\RenreBex\\Licensing\\Logs."
                : "Não foi possível salvar o registro local. Copie este diagnóstico para o suporte.");
        }

        internal static bool TryWrite(string diagnostic, string directory)
        {
            try
            {
                // Directory creation, the size check and the append share one lock, so two reports
                // never interleave within this process.
                lock (Sync)
                {
                    Directory.CreateDirectory(directory);
                    // One file per UTC day, named licensing-yyyyMMdd.log, so the size limit
                    // applies per day.
                    var file = Path.Combine(directory, "licensing-" + DateTime.UtcNow.ToString(
                        "yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    // Once the day's file exceeds 1048576 bytes (1 MiB), further reports are
                    // refused and false is returned. The check runs before the append, so a file
                    // can end slightly above the limit.
                    if (File.Exists(file) && new FileInfo(file).Length > 1048576) return false;
                    File.AppendAllText(file, diagnostic + Environment.NewLine, Encoding.UTF8);
                }
                // Any I/O or permission error in the block above is caught below and returns false
                // instead of escaping.
                return true;
            }
            catch { return false; }
        }
    }
}
