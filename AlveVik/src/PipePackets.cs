using System.Collections.Generic;

namespace AlveVik
{
    /// <summary>
    /// A request the running game sends over the named pipe (see NamedPipeServer). On the pipe each
    /// packet is one JSON object whose "Type" member names its class (e.g. "LoginRequest"); the other
    /// members are the fields below.
    /// </summary>
    public class PipePacketRequest
    {
    }

    /// <summary>
    /// The answer written back to the game. Cancelled stays true until a dialog (or the handler of a
    /// request that needs none) sets it, so a dialog that is closed or never shown answers "cancelled".
    /// </summary>
    public class PipePacketResponse
    {
        public bool Cancelled { get; set; } = true;

        public string Error { get; set; }
    }

    public class LoginRequest : PipePacketRequest
    {
        public string AppId { get; set; }

        /// <summary>Comma-separated permissions, passed to the login dialog as its scope.</summary>
        public string Permissions { get; set; }
    }

    public class LoginResponse : PipePacketResponse
    {
        public string UserId { get; set; }

        public string AccessToken { get; set; }

        /// <summary>The dialog's expires_in, as it came.</summary>
        public string ExpirationTimestamp { get; set; }

        /// <summary>
        /// The token with its metadata, as GameEngineManager keeps it and hands it to the game at the
        /// next launch (/access_token).
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>
            {
                { "user_id", UserId },
                { "access_token", AccessToken },
                { "expiration_timestamp", ExpirationTimestamp },
            };
        }
    }

    public class FeedShareRequest : PipePacketRequest
    {
        public string AppId { get; set; }

        public string ToId { get; set; }

        public string Link { get; set; }

        public string MediaSource { get; set; }
    }

    public class FeedShareResponse : PipePacketResponse
    {
        public string PostId { get; set; }
    }

    public class GameShareRequest : PipePacketRequest
    {
        public string AppId { get; set; }

        public string PhotoId { get; set; }
    }

    public class GameShareResponse : PipePacketResponse
    {
        public string PostId { get; set; }
    }

    public class AppRequestRequest : PipePacketRequest
    {
        public string AppId { get; set; }

        /// <summary>Comma-separated recipient ids.</summary>
        public string To { get; set; }

        public string Message { get; set; }

        public string ActionType { get; set; }

        public string ObjectId { get; set; }

        public string MaxRecipients { get; set; }

        public string Data { get; set; }

        public string Title { get; set; }

        public string Filters { get; set; }

        public bool PreSendCallback { get; set; }
    }

    public class AppRequestResponse : PipePacketResponse
    {
        public string RequestObjectId { get; set; }

        /// <summary>Comma-separated ids the request was sent to.</summary>
        public string To { get; set; }
    }

    public class PayRequest : PipePacketRequest
    {
        public string AppId { get; set; }

        public string Method { get; set; }

        public string Action { get; set; }

        public string Product { get; set; }

        public string ProductId { get; set; }

        public string Quantity { get; set; }

        public string QuantityMin { get; set; }

        public string QuantityMax { get; set; }

        public string RequestId { get; set; }

        public string TestCurrency { get; set; }

        public string PricepointId { get; set; }

        public string DeveloperPayload { get; set; }
    }

    public class PayResponse : PipePacketResponse
    {
        public string PaymentId { get; set; }

        public string Amount { get; set; }

        public string AppId { get; set; }

        public string Currency { get; set; }

        public string DeveloperPayload { get; set; }

        public long ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public string ProductId { get; set; }

        public long PurchaseTime { get; set; }

        public string PurchaseToken { get; set; }

        public string Quantity { get; set; }

        public string RequestId { get; set; }

        public string Status { get; set; }

        public string SignedRequest { get; set; }
    }

    public class LiveCreateRequest : PipePacketRequest
    {
        public string AppId { get; set; }
    }

    public class LiveCreateResponse : PipePacketResponse
    {
        /// <summary>The broadcast the dialog created: at least id, stream_url and secure_stream_url.</summary>
        public Dictionary<string, string> BroadcastData { get; set; }
    }

    public class LivePublishRequest : PipePacketRequest
    {
        public string AppId { get; set; }

        /// <summary>The BroadcastData of the LiveCreateResponse, handed back to the publish dialog.</summary>
        public Dictionary<string, string> BroadcastData { get; set; }
    }

    /// <summary>Asks whether the user owns the running premium game (GameEngineManager.HasLicenseForRunningGame).</summary>
    public class LicenseCheckRequest : PipePacketRequest
    {
    }

    public class LicenseCheckResponse : PipePacketResponse
    {
        public bool HasLicense { get; set; }
    }
}
