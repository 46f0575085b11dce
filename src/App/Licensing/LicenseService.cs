/*
 * Manages one machine's license against a remote license server. Activation, free trial,
 * validation and deactivation each send an HTTP form POST, and the accepted answer is kept as a
 * single LicenseRecord both in memory and in a per-user file. Each public call takes _sync and
 * loads the record through LoadCache. It then goes through Post and SendForm, which sort the reply
 * into a ResponseKind, and RecordFromResponse and ApplyLicenseFields turn a verdict into a record
 * that SaveCache writes as JSON, XORed with a byte mask and Base64-encoded. IsEntitled answers
 * from that record, revalidating once a day and allowing 14 days offline, while GetSnapshot
 * answers from the record alone. The cache file is deleted only by Deactivate and by a validate
 * reply saying this instance no longer exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BatchLayoutGeneratorPro.Abstractions;
using Microsoft.Win32;

namespace App.Licensing {
  /// <summary>
  /// Each public operation that reads or changes the license takes _sync, so network calls and
  /// cache updates made through one instance never interleave across threads.
  /// </summary>
  public sealed class LicenseService: BatchLayoutGeneratorPro.Abstractions.ILicenseProvider, BatchLayoutGeneratorPro.Abstractions.ILicenseManager {
    /// <summary>
    /// Base address of the service; the internal constructor trims trailing slashes and EndpointFor
    /// appends "/&lt;action&gt;.php".
    /// </summary>
    public const string LicenseApiUrl="https://vendor.example/license/v1";
    public const string ProductUrl="https://vendor.example/en/plugins/batch-layout-generator-pro";
    public const string ProductPageUrl="https://vendor.example/en/plugins/batch-layout-generator-pro";
    public const string ProductPrefix="BLGP";
    public const string SupportEmail="support@vendor.example";
    public const string AnnualProductCode="BLGP-PRO-ANNUAL";
    /// <summary>
    /// ExtractTrialKey stores this as the license key when a trial reply carries none, so the trial
    /// record still loads later, since Deserialize rejects a blank key.
    /// </summary>
    private const string TrialKeyPlaceholder="TRIAL";
    /// <summary>
    /// The grace checks in IsEntitled, Validate and GetSnapshot compare against the literal 14.0,
    /// not this constant.
    /// </summary>
    public const int OfflineGraceDays=14;
    /// <summary>
    /// IsEntitled revalidates once this many hours have passed since LastValidated; the comparison
    /// there uses the literal 24.0.
    /// </summary>
    public const int RevalidateHours=24;
    /// <summary>
    /// Negative by design: IsEntitled refuses a cached LastValidated more than six hours ahead of
    /// the clock, through the literal -6.0.
    /// </summary>
    public const double ClockSkewHours=-6.0;
    /// <summary>
    /// Applied as the HttpClient timeout. A request that exceeds it throws, and Post then reports
    /// the endpoint as Unreachable.
    /// </summary>
    private const int RequestTimeoutSeconds=15;
    private readonly string _baseUrl;
    private readonly string _cachePath;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// _cached is the memory copy of the cache file and _cacheLoaded records that it is current, so
    /// LoadCache reads the disk at most once per instance; SaveCache and ClearCache keep both
    /// fields in step with the file.
    /// </summary>
    private LicenseRecord _cached;
    private bool _cacheLoaded;
    private string _statusMessage;
    private string _lastResponseBody;
    /// <summary>
    /// Set by the first exception caught in IsEntitled so its forced log line is written once per
    /// instance rather than on every entitlement check.
    /// </summary>
    private bool _guardFailureLogged;
    /// <summary>
    /// Compared ordinally with the validate reply's error text; only an exact match marks the
    /// instance as gone and clears the cache.
    /// </summary>
    private const string InstanceNotFound="Instance not found.";
    private const string InstanceGoneMessage="This computer's activation is no longer registered on the license server. Please activate again with your license key.";
    private const string UnexpectedResponseMessage="The licence service returned an unexpected response. Please contact support at support@vendor.example.";
    private const string UnreachableMessage="Could not reach the license server. Check your internet connection and try again.";
    private const string UnreachableTlsMessage="Could not reach the license server. Check your internet connection and try again. If your connection is working, this may be a security-protocol (TLS) problem on this computer — please contact support at support@vendor.example.";
    /// <summary>
    /// True only when the last Post ended in an exception the negotiation shim classed as TLS. Post
    /// resets it on entry and after any send that returns a body, and callers read it right after
    /// Post to choose the TLS wording.
    /// </summary>
    private bool _lastFailureWasTls;
    /// <summary>
    /// JSON property names in the cache file, shared by Serialize and Deserialize; renaming one
    /// makes existing files lose that value or fail to load.
    /// </summary>
    private const string FieldLicenseKey="licenseKey";
    private const string FieldInstanceId="instanceId";
    private const string FieldStatus="status";
    private const string FieldExpiresAtUtc="expiresAtUtc";
    private const string FieldLastValidatedUtc="lastValidatedUtc";
    private const string FieldActivationLimit="activationLimit";
    private const string FieldActivationUsage="activationUsage";
    private const string FieldIsTrial="isTrial";
    /// <summary>
    /// Reset to null at the start of Activate, StartTrial, Validate and Deactivate and set only
    /// when there is something to explain; a keyless trial grant sets a warning even though it
    /// succeeds.
    /// </summary>
    public string StatusMessage {
      get {
        return _statusMessage;
      }
      private set {
        _statusMessage=value;
      }
    }
    public bool SupportsTrial {
      get {
        return true;
      }
    }
    /// <summary>
    /// Body of the most recent request that received any HTTP response, whatever its status; a
    /// transport failure leaves the previous body in place. StartTrial hands it to ExtractTrialKey
    /// for the diagnostic snippet.
    /// </summary>
    internal string LastResponseBody {
      get {
        return _lastResponseBody;
      }
      private set {
        _lastResponseBody=value;
      }
    }
    /// <summary>
    /// Uses the built-in server address, the per-user cache file and the system clock.
    /// </summary>
    public LicenseService(): this(LicenseApiUrl, DefaultCachePath(), (Func<DateTime>) null) {
    }
    private readonly object _sync=new object();
    /// <summary>
    /// A null utcNow falls back to DateTime.UtcNow. Every timestamp compared in this class comes
    /// from this delegate, so it must return UTC.
    /// </summary>
    internal LicenseService(string baseUrl, string cachePath, Func<DateTime> utcNow) {
      // Trimming lets EndpointFor add exactly one slash; a null baseUrl throws here.
      _baseUrl=baseUrl.TrimEnd('/');
      _cachePath=cachePath;
      _utcNow=utcNow??(() => DateTime.UtcNow);
    }
    /// <summary>
    /// Checks run in this order: missing record, a LastValidated more than 6 hours in the future,
    /// revalidation when 24 hours have passed, the active and expiry check, then the 14-day window.
    /// Example: a record validated 30 hours ago with the server down fails the validate call and
    /// keeps its old time, so it stays entitled until 14 days have passed.
    /// </summary>
    public bool IsEntitled() {
      try {
        lock(_sync) {
          LicenseRecord info=LoadCache();
          if(info==null) {
            return false;
          }
          DateTime utc=_utcNow();
          // Example: a cached time 7 hours ahead gives -7 < -6 and denies entitlement, while 5
          // hours ahead passes.
          if((utc-info.LastValidated).TotalHours< -6.0) {
            return false;
          }
          // info is the cached object itself, so on any server verdict TryValidate updates it in
          // place and refreshes LastValidated. Without a verdict nothing changes and the grace
          // check below decides.
          if((utc-info.LastValidated).TotalHours>=24.0) {
            bool valid;
            string serverError;
            bool instanceGone;
            bool unexpected;
            TryValidate(info, out valid, out serverError, out instanceGone, out unexpected);
            // TryValidate has already cleared the cache, because the server no longer knows this
            // instance.
            if(instanceGone) {
              return false;
            }
          }
          if(!IsActiveAt(info, utc)) {
            return false;
          }
          // Example: 14.0 days since the last successful round-trip is still entitled, while 14.1
          // days is not.
          return (utc-info.LastValidated).TotalDays<=14.0;
        }
      } catch(Exception ex) {
        if(!_guardFailureLogged) {
          _guardFailureLogged=true;
          DiagnosticsLog.LogForced($"[license] entitlement guard failed ({ex.GetType().Name}: {ex.Message})"+" — treating this machine as NOT activated. If the type is TypeInitializationException, System.Text.Json is unusable in this process; see the [json-selftest] line written at plugin load.");
        }
        return false;
      }
    }

    /// <summary>
    /// Posts activate with the trimmed key and the hashed machine id as instance_name, then caches
    /// the server's record on acceptance. The reply's instance.id, not the computed name, becomes
    /// the InstanceId that later validate and deactivate calls send.
    /// </summary>
    public BatchLayoutGeneratorPro.Abstractions.LicenseStatus Activate(string licenseKey) {
      StatusMessage=null;
      try {
        licenseKey=(licenseKey??string.Empty).Trim();
        if(licenseKey.Length==0) {
          StatusMessage="Please enter a license key.";
          return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Invalid;
        }
        lock(_sync) {
          LicenseRecord info=LoadCache();
          // Re-entering the cached key first releases its earlier server instance. The result is
          // ignored, so activation goes ahead even if the release fails, while a different key
          // leaves the old instance registered and simply overwrites the record.
          if(info!=null&&string.Equals(info.LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase)&&info.InstanceId.Length>0) {
            string releaseError;
            TryDeactivate(info.LicenseKey, info.InstanceId, out releaseError);
          }
          var fields=new Dictionary<string,string>{
            ["license_key"]=licenseKey,
            ["instance_name"]=ComputeInstanceId()
          };
          using(LicenseResponse response=Post("activate", fields)) {
            switch(response.StatusCode) {
              // StartTrial uses the same mapping. No response, 5xx and any other non-verdict reply
              // each become Error with their own message, and only the TLS flag selects the longer
              // unreachable text.
              case ResponseKind.Unreachable:
                StatusMessage=_lastFailureWasTls?UnreachableTlsMessage:UnreachableMessage;
                return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
              case ResponseKind.ServerError:
                StatusMessage=UnreachableMessage;
                return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
              case ResponseKind.UnexpectedResponse:
                StatusMessage=UnexpectedResponseMessage;
                return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
              default: {
                var root=response.Document.RootElement;
                // Only a literal JSON true in "activated" counts as acceptance. A rejection
                // reports Expired when the embedded license status is "expired", and Invalid
                // otherwise.
                if(!GetTrue(root, "activated")) {
                  StatusMessage=GetString(root, "error")??"The license key could not be activated.";
                  return StatusFromRejection(root);
                }
                var record=RecordFromResponse(root, licenseKey);
                // The local clock starts both the 24-hour revalidation period and the 14-day grace
                // period from this moment.
                record.LastValidated=_utcNow();
                this.SaveCache(record);
                // An accepted activation still reports Expired when the server's status is not
                // "active" or its expiry is not in the future.
                return IsActiveAt(record, _utcNow())?BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Valid:BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired;
              }
            }
          }
        }

      } catch(Exception ex) {
        StatusMessage="Unexpected failure during activation: "+ex.Message;
        return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
      }
    }

    public bool IsAvailable => true;

    /// <summary>
    /// Requests a trial for this machine under the annual product code, without any license key. A
    /// grant is accepted under either "activated" or "granted", then cached like an activation but
    /// flagged IsTrial.
    /// </summary>
    public BatchLayoutGeneratorPro.Abstractions.LicenseStatus StartTrial() {
      StatusMessage=null;
      try {
        lock(_sync) {
          var fields=new Dictionary<string,string>{
            ["instance_name"]=ComputeInstanceId(),
            ["product_code"]=AnnualProductCode
          };
          using(LicenseResponse response=Post("trial", fields)) {
            switch(response.StatusCode) {
              case ResponseKind.Unreachable:
                StatusMessage=_lastFailureWasTls?UnreachableTlsMessage:UnreachableMessage;
                return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
              case ResponseKind.ServerError:
                StatusMessage=UnreachableMessage;
                return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
              case ResponseKind.UnexpectedResponse:
                StatusMessage=UnexpectedResponseMessage;
                return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
              default: {
                var root=response.Document.RootElement;
                if(!GetTrue(root, "activated")&&!GetTrue(root, "granted")) {
                  StatusMessage=GetString(root, "error")??"A free trial could not be started on this computer.";
                  return StatusFromRejection(root);
                }
                bool keyMissing;
                // LastResponseBody here is the raw body of the trial request just made; it is used
                // only for the log snippet when no key is found.
                var trialKey=ExtractTrialKey(root, LastResponseBody, out keyMissing);
                var record=RecordFromResponse(root, trialKey);
                record.IsTrial=true;
                record.LastValidated=_utcNow();
                this.SaveCache(record);
                string logHead="[license] free trial granted — cached exactly like a paid licence";
                string logTail;
                if(!record.ExpiresAt.HasValue) {
                  logTail=" (no expiry supplied by the server).";
                } else {
                  logTail=$", expires {record.ExpiresAt.Value:yyyy-MM-dd} "+@"(server-set term).";
                }
                DiagnosticsLog.LogForced(logHead+logTail);
                // A keyless grant is still cached with the placeholder key and still returns Valid
                // or Expired; only this message warns the user.
                if(keyMissing) {
                  StatusMessage="Your trial has started, but it was issued without an identifier, "+"so it cannot renew itself automatically. Please contact "+$"{SupportEmail} so we can correct it.";
                }
                return IsActiveAt(record, _utcNow())?BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Valid:BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired;
              }
            }
          }
        }

      } catch(Exception ex) {
        StatusMessage="Unexpected failure starting the free trial: "+ex.Message;
        return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
      }
    }

    /// <summary>
    /// Looks first in license_key.key and then in license_key.license_key when license_key is an
    /// object, and otherwise in license_key itself when it is a string. A blank result counts as
    /// missing: keyMissing is set, two forced log lines are written and TrialKeyPlaceholder is
    /// returned. Example: {"license_key":{"key":"  "}} stops at the first lookup because the value
    /// is non-null, is whitespace and yields the placeholder.
    /// </summary>
    private static string ExtractTrialKey(JsonElement root, string rawBody, out bool keyMissing) {
      keyMissing=false;
      string key=null;
      if(root.TryGetProperty("license_key", out JsonElement licenseElement)&&licenseElement.ValueKind==JsonValueKind.Object) {
        key=GetString(licenseElement, "key")??GetString(licenseElement, "license_key");
      }
      if(key==null) {
        key=GetString(root, "license_key");
      }
      if(!string.IsNullOrWhiteSpace(key)) {
        return key;
      }
      keyMissing=true;
      DiagnosticsLog.LogForced("[license] *** DEFECT *** trial granted but the response carried NO "+@"licence key (expected license_key.key, which the server contract "+@"guarantees on trial.php, activate.php and validate.php alike). A "+@"placeholder was stored so the grant is not lost, but THIS TRIAL CANNOT "+@"RE-VALIDATE: validate.php needs the real key. Investigate the trial.php "+@"response or any proxy between the plugin and the server, then have the user "+@"re-start the trial once fixed.");
      // At most 400 characters of the whitespace-collapsed body are logged.
      DiagnosticsLog.LogForced("[license] defect context — raw trial response: "+Snippet(rawBody, 400));
      return TrialKeyPlaceholder;
    }
    /// <summary>
    /// Forces a server check whatever the record's age. Without a verdict it falls back to the
    /// cache: a record that is active, unexpired and validated within 14 days gives OfflineGrace,
    /// and anything else gives Error. With a verdict, a missing instance gives NotActivated, valid
    /// gives Valid, and a refusal gives Expired or Invalid.
    /// </summary>
    public BatchLayoutGeneratorPro.Abstractions.LicenseStatus Validate() {
      StatusMessage=null;
      try {
        lock(_sync) {
          LicenseRecord info=LoadCache();
          if(info==null) {
            StatusMessage="No license is activated on this machine.";
            return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated;
          }
          bool valid;
          string serverError;
          bool instanceGone;
          bool unexpected;
          // False means no verdict (unreachable, 5xx or an unexpected reply), and the cached
          // record is untouched.
          if(!TryValidate(info, out valid, out serverError, out instanceGone, out unexpected)) {
            DateTime utc=_utcNow();
            bool flag=IsActiveAt(info, utc)&&(utc-info.LastValidated).TotalDays<=14.0;
            if(unexpected) {
              StatusMessage="The licence service returned an unexpected response. "+"Please contact support at support@vendor.example."+(flag?" Your current activation continues to work meanwhile.":string.Empty);
            } else {
              StatusMessage=(flag?"License server unreachable — running on the offline grace window.":"License server unreachable and the offline grace window has lapsed.")+(_lastFailureWasTls?" This may be a security-protocol (TLS) problem on this computer — "+"please contact support at support@vendor.example.":string.Empty);
            }
            return flag?BatchLayoutGeneratorPro.Abstractions.LicenseStatus.OfflineGrace:BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
          }
          if(instanceGone) {
            StatusMessage=InstanceGoneMessage;
            return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated;
          }
          if(valid) {
            return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Valid;
          }
          StatusMessage=serverError??"The license is no longer valid.";
          // info.Status may already hold this reply's status, since TryValidate applies the
          // license fields before returning.
          return string.Equals(info.Status, "expired", StringComparison.OrdinalIgnoreCase)?BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired:BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Invalid;
        }
      } catch(Exception ex) {
        StatusMessage="Unexpected failure during validation: "+ex.Message;
        return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error;
      }
    }

    /// <summary>
    /// Clears the local cache whatever the server answers, so the machine is deactivated locally
    /// even when offline. Returns true only when the server replied deactivated: true; otherwise
    /// StatusMessage carries the server's error text or a fallback.
    /// </summary>
    public bool Deactivate() {
      StatusMessage=null;
      try {
        lock(_sync) {
          LicenseRecord info=LoadCache();
          if(info==null) {
            StatusMessage="No license is activated on this machine.";
            return false;
          }
          string error;
          bool released=TryDeactivate(info.LicenseKey, info.InstanceId, out error);
          ClearCache("user ran Deactivate (server release "+(released?"confirmed":"not confirmed — slot frees on next validation")+").");
          if(!released) {
            StatusMessage=error??"Local activation cleared, but the license server could not be reached to free the activation slot. It will free up when the subscription is next validated.";
          }
          return released;
        }
      } catch(Exception ex) {
        StatusMessage="Unexpected failure during deactivation: "+ex.Message;
        return false;
      }
    }

    /// <summary>
    /// Builds a view purely from the cached record, with no network call. Precedence: "disabled"
    /// gives Invalid, an "expired" status or an expiry at or before now gives Expired, "active"
    /// gives Valid or OfflineGrace by days since LastValidated, and any other status gives Invalid.
    /// The key is masked, and an exception yields an Error snapshot without details.
    /// </summary>
    public BatchLayoutGeneratorPro.Abstractions.LicenseSnapshot GetSnapshot() {
      try {
        lock(_sync) {
          LicenseRecord state=LoadCache();
          if(state==null) {
            return new BatchLayoutGeneratorPro.Abstractions.LicenseSnapshot(BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated, null, null, null, null, null, false);
          }
          DateTime utc=_utcNow();
          BatchLayoutGeneratorPro.Abstractions.LicenseStatus status;
          if(string.Equals(state.Status, "disabled", StringComparison.OrdinalIgnoreCase)) {
            status=BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Invalid;
          } else {
            // Example: status "active" with ExpiresAt equal to now fails the strict-future test
            // and lands in Expired.
            if((!string.Equals(state.Status, "expired", StringComparison.OrdinalIgnoreCase)&&(!state.ExpiresAt.HasValue||!(state.ExpiresAt.Value<=utc)))) {
              if(string.Equals(state.Status, "active", StringComparison.OrdinalIgnoreCase)) {
                status=((utc-state.LastValidated).TotalDays>14.0)?BatchLayoutGeneratorPro.Abstractions.LicenseStatus.OfflineGrace:BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Valid;
              } else {
                status=BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Invalid;
              }
            } else {
              status=BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired;
            }
          }
          return new BatchLayoutGeneratorPro.Abstractions.LicenseSnapshot(status, MaskKey(state.LicenseKey), state.ExpiresAt, state.ActivationUsage, state.ActivationLimit, state.LastValidated, state.IsTrial);
        }
      } catch {
        return new BatchLayoutGeneratorPro.Abstractions.LicenseSnapshot(BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Error, null, null, null, null, null, false);
      }
    }

    /// <summary>
    /// Returns true when the server gave a verdict (HTTP 200 with a JSON object) and false
    /// otherwise, setting unexpected only for UnexpectedResponse. On a verdict it changes the
    /// passed record in place and saves it with a fresh LastValidated, even when valid is false.
    /// </summary>
    private bool TryValidate(LicenseRecord record, out bool valid, out string serverError, out bool instanceGone, out bool unexpected) {
      valid=false;
      serverError=null;
      instanceGone=false;
      unexpected=false;
      var fields=new Dictionary<string,string>{
        ["license_key"]=record.LicenseKey,
        ["instance_id"]=record.InstanceId
      };
      using(LicenseResponse response=Post("validate", fields)) {
        if(response.StatusCode!=ResponseKind.Success) {
          unexpected=response.StatusCode==ResponseKind.UnexpectedResponse;
          return false;
        }
        var root=response.Document.RootElement;
        valid=GetTrue(root, "valid");
        serverError=GetString(root, "error");
        // Both conditions are required: a refusal with any other error text keeps the record and
        // only updates it.
        if(!valid&&string.Equals(serverError, InstanceNotFound, StringComparison.Ordinal)) {
          instanceGone=true;
          ClearCache("server verdict HTTP 200 'Instance not found.' — this machine's "+"activation no longer exists server-side (the ONLY server answer "+"that clears a cache).");
          return true;
        }
        // License fields change only when license_key is an object, but a reply without it still
        // refreshes LastValidated.
        if(root.TryGetProperty("license_key", out JsonElement licenseElement)&&licenseElement.ValueKind==JsonValueKind.Object) {
          ApplyLicenseFields(record, licenseElement);
        }
        record.LastValidated=_utcNow();
        this.SaveCache(record);
        return true;
      }
    }

    /// <summary>
    /// Returns true only for a 200 JSON reply with deactivated: true. Unreachable and 5xx leave
    /// error null so the caller supplies its own text, an unexpected reply sets the generic support
    /// message, and a verdict passes through the server's error string, which may be null.
    /// </summary>
    private bool TryDeactivate(string licenseKey, string instanceId, out string error) {
      error=null;
      var fields=new Dictionary<string,string>{
        ["license_key"]=licenseKey,
        ["instance_id"]=instanceId
      };
      using(LicenseResponse response=Post("deactivate", fields)) {
        switch(response.StatusCode) {
          case ResponseKind.Unreachable:
          case ResponseKind.ServerError:
            return false;
          case ResponseKind.UnexpectedResponse:
            error=UnexpectedResponseMessage;
            return false;
          default:
            error=GetString(response.Document.RootElement, "error");
            return GetTrue(response.Document.RootElement, "deactivated");
        }
      }
    }

    /// <summary>
    /// Sends one form POST and classifies the result. A 200 with a JSON object is Success, and the
    /// caller disposes the parsed document through LicenseResponse. A 500 or above is ServerError,
    /// and anything else is UnexpectedResponse, including 3xx (redirects are off), 4xx or a 200
    /// whose body is not an object. An exception that is not retried returns the initial
    /// Unreachable response.
    /// </summary>
    private LicenseResponse Post(string path, Dictionary<string, string> fields) {
      var endpoint=EndpointFor(path);
      var response=new LicenseResponse { StatusCode=ResponseKind.Unreachable };
      _lastFailureWasTls=false;
      NativeNegotiationShim.LogNegotiation("[license]");
      string body=null;
      // body stays null only when SendForm threw, because SendForm substitutes an empty string for
      // a null body, so the loop stops as soon as any response arrives.
      for(int attempt=1; attempt<=2&&body==null; attempt++) {
        try {
          body=SendForm(endpoint, fields, out response.HttpStatus);
        } catch(Exception ex) {
          // The one-argument call decides whether the exception counts as a TLS failure. On the
          // first attempt only, the two-argument call decides whether to try again; every other
          // path returns Unreachable.
          if(NativeNegotiationShim.HandleNegotiationFailure(ex)) {
            _lastFailureWasTls=true;
            DiagnosticsLog.LogMessage($"[license] {path}: TLS/handshake failure — protocol set was "+$"'{NativeNegotiationShim.GetNegotiationMode()}' — {ex.GetType().Name}: {ex.Message}");
            if(attempt==1&&NativeNegotiationShim.HandleNegotiationFailure(ex, "[license]")) {
              continue;
            }
          } else {
            DiagnosticsLog.LogMessage($"[license] {path}: transport failure — {ex.GetType().Name}: {ex.Message}");
          }
          return response;
        }
      }
      // Cleared again so a TLS failure on the first attempt followed by a successful retry does
      // not leave the flag set.
      _lastFailureWasTls=false;
      this.LastResponseBody=body;
      int status=response.HttpStatus;
      JsonDocument document=TryParseObject(body);
      // Example: a 200 with body "OK" has no JSON object and falls through to UnexpectedResponse,
      // while a 503 carrying JSON is disposed and reported as ServerError.
      if(status==200&&document!=null) {
        response.StatusCode=ResponseKind.Success;
        response.Document=document;
        return response;
      }
      if(status>=500) {
        document?.Dispose();
        response.StatusCode=ResponseKind.ServerError;
        DiagnosticsLog.LogMessage($"[license] {path}: HTTP {status} — service unavailable, treating as not reached (grace applies)");
        return response;
      }
      document?.Dispose();
      response.StatusCode=ResponseKind.UnexpectedResponse;
      DiagnosticsLog.LogMessage($"[license] {path}: HTTP {status} from {endpoint} — undocumented shape, NOT a verdict. "+$"Body[{body?.Length??0} bytes] head: {Snippet(body, 200)}");
      return response;
    }

    /// <summary>
    /// Example: path "validate" becomes the trimmed base address followed by "/validate.php".
    /// </summary>
    private string EndpointFor(string path) {
      return _baseUrl+"/"+path+".php";
    }

    /// <summary>
    /// Form-encodes the fields and blocks on the async calls. ConfigureAwait(false) keeps the
    /// continuations off any captured synchronization context, which a blocked caller thread would
    /// otherwise deadlock. The body is returned for every status code, leaving classification to
    /// Post, while timeouts and transport errors throw to Post.
    /// </summary>
    private static string SendForm(string url, Dictionary<string, string> fields, out int statusCode) {
      using(FormUrlEncodedContent content=new FormUrlEncodedContent(fields)) {
        using(HttpResponseMessage message=Http.PostAsync(url, content).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult()) {
          statusCode=(int)message.StatusCode;
          return message.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult()??string.Empty;
        }
      }
    }

    /// <summary>
    /// Turns each whitespace run, newlines included, into one space and cuts the result at
    /// maxLength with an ellipsis. Example: a 500-character body logs its first 400 characters plus
    /// "…", and a null body logs "&lt;empty&gt;".
    /// </summary>
    private static string Snippet(string body, int maxLength) {
      if(string.IsNullOrEmpty(body)) {
        return "<empty>";
      }
      string collapsed=Regex.Replace(body, "\\s+", " ").Trim();
      return collapsed.Length<=maxLength?collapsed:collapsed.Substring(0, maxLength)+"…";
    }

    /// <summary>
    /// Returns a document only when the body parses and its root is an object, and the caller then
    /// owns it. Blank bodies, arrays, scalars and malformed JSON all give null, with any parsed
    /// document disposed.
    /// </summary>
    private static JsonDocument TryParseObject(string body) {
      if(string.IsNullOrWhiteSpace(body)) {
        return null;
      }
      JsonDocument document=null;
      try {
        document=JsonDocument.Parse(body);
        if(document.RootElement.ValueKind==JsonValueKind.Object) {
          return document;
        }
        document.Dispose();
        return null;
      } catch {
        document?.Dispose();
        return null;
      }
    }

    /// <summary>
    /// Derives a stable per-machine id from the Windows MachineGuid, falling back to the machine
    /// name when it is missing or unreadable, so the same computer sends the same instance_name on
    /// every call.
    /// </summary>
    internal static string ComputeInstanceId() {
      string machineGuid;
      try {
        // The 64-bit registry view is opened explicitly so a 32-bit process reads the same value
        // as a 64-bit one.
        using(RegistryKey baseKey=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
          using(RegistryKey key=baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) {
            machineGuid=key?.GetValue("MachineGuid") as string??string.Empty;
          }
        }
      } catch {
        machineGuid=string.Empty;
      }
      if(string.IsNullOrWhiteSpace(machineGuid)) {
        machineGuid=Environment.MachineName;
      }
      using(SHA256 sHA=SHA256.Create()) {
        byte[] digest=sHA.ComputeHash(Encoding.UTF8.GetBytes(machineGuid));
        StringBuilder sB=new StringBuilder(40);
        // Stops after 20 of the 32 SHA-256 bytes, since each byte adds two hex digits, so the id
        // is the prefix plus 40 lowercase hex characters.
        for(int i=0;i<digest.Length&&sB.Length<40;i++) {
          sB.Append(digest[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return "BLGP-"+sB;
      }
    }

    /// <summary>
    /// Active means the status is "active", ignoring case, and any expiry lies strictly after utc;
    /// a record with no expiry never lapses here.
    /// </summary>
    private static bool IsActiveAt(LicenseRecord record, DateTime utc) {
      if(!string.Equals(record.Status, "active", StringComparison.OrdinalIgnoreCase)) {
        return false;
      }
      if(record.ExpiresAt.HasValue) {
        return record.ExpiresAt.Value>utc;
      }
      return true;
    }

    /// <summary>
    /// Only the embedded license object's status is consulted; a rejection without it is always
    /// Invalid.
    /// </summary>
    private static BatchLayoutGeneratorPro.Abstractions.LicenseStatus StatusFromRejection(JsonElement root) {
      if(root.TryGetProperty("license_key", out JsonElement licenseElement)&&licenseElement.ValueKind==JsonValueKind.Object&&string.Equals(GetString(licenseElement, "status"), "expired", StringComparison.OrdinalIgnoreCase)) {
        return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired;
      }
      return BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Invalid;
    }

    /// <summary>
    /// The key comes from the caller, not from the reply. InstanceId stays empty when the reply
    /// lacks instance.id, and Deserialize rejects a blank instance id, so such a record works for
    /// this session but is refused the next time the file is loaded.
    /// </summary>
    private static LicenseRecord RecordFromResponse(JsonElement root, string licenseKey) {
      var record=new LicenseRecord{ LicenseKey=licenseKey };
      if(root.TryGetProperty("license_key", out JsonElement licenseElement)&&licenseElement.ValueKind==JsonValueKind.Object) {
        ApplyLicenseFields(record, licenseElement);
      }
      if(root.TryGetProperty("instance", out JsonElement instanceElement)&&instanceElement.ValueKind==JsonValueKind.Object) {
        record.InstanceId=GetString(instanceElement, "id")??string.Empty;
      }
      return record;
    }

    /// <summary>
    /// Status and the activation counts keep their previous values when absent, but ExpiresAt is
    /// always overwritten, so an absent or unparseable expires_at removes the expiry.
    /// </summary>
    private static void ApplyLicenseFields(LicenseRecord record, JsonElement fields) {
      record.Status=GetString(fields, "status")??record.Status;
      string expiresAt=GetString(fields, "expires_at");
      record.ExpiresAt=ParseUtc(expiresAt);
      record.ActivationLimit=GetInt(fields, "activation_limit")??record.ActivationLimit;
      record.ActivationUsage=GetInt(fields, "activation_usage")??record.ActivationUsage;
    }

    /// <summary>
    /// A time without an offset is taken as UTC, and one with an offset is shifted to UTC; for
    /// example, +02:00 moves it back two hours. Unparseable text gives null, not an exception.
    /// </summary>
    private static DateTime? ParseUtc(string value) {
      if(string.IsNullOrWhiteSpace(value)) {
        return null;
      }
      DateTime parsed;
      return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal|System.Globalization.DateTimeStyles.AssumeUniversal, out parsed)?(DateTime?)parsed:null;
    }

    /// <summary>
    /// Only the JSON literal true counts; the string "true" or the number 1 gives false.
    /// </summary>
    private static bool GetTrue(JsonElement element, string name) {
      return element.ValueKind==JsonValueKind.Object&&element.TryGetProperty(name, out JsonElement value)&&value.ValueKind==JsonValueKind.True;
    }

    /// <summary>
    /// Only string values are returned; numbers, booleans and nulls give null, as does a non-object
    /// element.
    /// </summary>
    private static string GetString(JsonElement element, string name) {
      if(element.ValueKind!=JsonValueKind.Object||!element.TryGetProperty(name, out JsonElement value)||value.ValueKind!=JsonValueKind.String) {
        return null;
      }
      return value.GetString();
    }

    /// <summary>
    /// Only numbers that fit Int32 are returned; 3.5 or values beyond Int32 give null.
    /// </summary>
    private static int? GetInt(JsonElement element, string name) {
      if(element.ValueKind==JsonValueKind.Object&&element.TryGetProperty(name, out JsonElement value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out int number)) {
        return number;
      }
      return null;
    }

    /// <summary>
    /// The cache lives in a fixed file under the per-user roaming application data folder.
    /// </summary>
    private static string DefaultCachePath() {
      return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchLayoutGeneratorPro", "license.dat");
    }

    /// <summary>
    /// Reads the file on the first call only, marking it loaded before trying so that an absent or
    /// rejected file is not read again. Each failure, whether an undecodable payload, a missing
    /// required field or an I/O error, is logged and returns null. Callers in this class hold
    /// _sync.
    /// </summary>
    private LicenseRecord LoadCache() {
      if(_cacheLoaded) {
        return _cached;
      }
      _cacheLoaded=true;
      _cached=null;
      try {
        if(!File.Exists(_cachePath)) {
          DiagnosticsLog.LogForced("[license-cache] load: no file (never activated on this machine, or cleared).");
          return null;
        }
        string body=Deobfuscate(File.ReadAllText(_cachePath));
        if(body.Length==0) {
          DiagnosticsLog.LogForced("[license-cache] load REJECTED: file exists but did not decode "+@"(empty/garbled payload).");
          return null;
        }
        string reason;
        var record=Deserialize(body, out reason);
        if(record==null) {
          DiagnosticsLog.LogForced("[license-cache] load REJECTED: "+reason);
          return null;
        }
        DiagnosticsLog.LogForced($"[license-cache] load OK: key {MaskKey(record.LicenseKey)}, status '{record.Status}', "+$"last validated {record.LastValidated:yyyy-MM-dd HH:mm:ss}Z.");
        _cached=record;
        return _cached;
      } catch(Exception ex) {
        DiagnosticsLog.LogForced("[license-cache] load REJECTED: "+ex.GetType().Name+": "+ex.Message);
        return null;
      }
    }

    /// <summary>
    /// The memory copy is updated before the write, so a failed write still leaves the current
    /// session licensed.
    /// </summary>
    private void SaveCache(LicenseRecord record) {
      _cached=record;
      _cacheLoaded=true;
      try {
        string dir=Path.GetDirectoryName(_cachePath);
        if(!string.IsNullOrEmpty(dir)) {
          Directory.CreateDirectory(dir);
        }
        File.WriteAllText(_cachePath, Obfuscate(Serialize(record)));
        DiagnosticsLog.LogForced($"[license-cache] saved: key {MaskKey(record.LicenseKey)}, "+$"last validated {record.LastValidated:yyyy-MM-dd HH:mm:ss}Z.");
      } catch(Exception ex) {
        DiagnosticsLog.LogForced("[license-cache] save FAILED (session continues on memory copy): "+ex.GetType().Name+": "+ex.Message);
      }
    }

    /// <summary>
    /// Marks the cache as loaded with no record, so later loads return null without reading the
    /// disk. Delete errors are ignored.
    /// </summary>
    private void ClearCache(string reason) {
      _cached=null;
      _cacheLoaded=true;
      DiagnosticsLog.LogForced("[license-cache] CLEARED: "+reason);
      try {
        if(File.Exists(_cachePath)) {
          File.Delete(_cachePath);
        }
      } catch {
      }
    }

    /// <summary>
    /// Absent optional values are written as explicit nulls and times use the round-trip "o"
    /// format. isTrial is written only when true, and Deserialize reads a missing flag as false.
    /// </summary>
    private static string Serialize(LicenseRecord record) {
      using(MemoryStream @out=new MemoryStream()) {
        using(Utf8JsonWriter writer=new Utf8JsonWriter(@out)) {
          writer.WriteStartObject();
          writer.WriteString(FieldLicenseKey, record.LicenseKey);
          writer.WriteString(FieldInstanceId, record.InstanceId);
          writer.WriteString(FieldStatus, record.Status);
          if(record.ExpiresAt.HasValue) {
            writer.WriteString(FieldExpiresAtUtc, record.ExpiresAt.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
          } else {
            writer.WriteNull(FieldExpiresAtUtc);
          }
          writer.WriteString(FieldLastValidatedUtc, record.LastValidated.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
          if(record.ActivationLimit.HasValue) {
            writer.WriteNumber(FieldActivationLimit, record.ActivationLimit.Value);
          } else {
            writer.WriteNull(FieldActivationLimit);
          }
          if(record.ActivationUsage.HasValue) {
            writer.WriteNumber(FieldActivationUsage, record.ActivationUsage.Value);
          } else {
            writer.WriteNull(FieldActivationUsage);
          }
          if(record.IsTrial) {
            writer.WriteBoolean(FieldIsTrial, true);
          }
          writer.WriteEndObject();
        }
        // The writer's using block has ended, so its buffered output is flushed into the stream
        // before ToArray.
        return Encoding.UTF8.GetString(@out.ToArray());
      }
    }

    /// <summary>
    /// Requires a JSON object with a non-blank key, instance id and last-validated time. Malformed
    /// dates or non-integer counts throw inside the try and become an "unparseable payload" reason.
    /// </summary>
    private static LicenseRecord Deserialize(string json, out string reason) {
      reason=null;
      try {
        using(JsonDocument document=JsonDocument.Parse(json)) {
          var root=document.RootElement;
          if(root.ValueKind!=JsonValueKind.Object) {
            reason="payload is not a JSON object.";
            return null;
          }
          var record=new LicenseRecord {
            LicenseKey=ReadString(root, FieldLicenseKey)??string.Empty,
            InstanceId=ReadString(root, FieldInstanceId)??string.Empty,
            Status=ReadString(root, FieldStatus)??string.Empty
          };
          if(string.IsNullOrWhiteSpace(record.LicenseKey)||string.IsNullOrWhiteSpace(record.InstanceId)) {
            reason="record has no license key / instance id (file written by a pre-fix build, or corrupted). Re-activation required once.";
            return null;
          }
          string expiresAt=ReadString(root, FieldExpiresAtUtc);
          if(!string.IsNullOrEmpty(expiresAt)) {
            // RoundtripKind keeps the UTC kind carried by the "o" text that Serialize writes.
            record.ExpiresAt=DateTime.Parse(expiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
          }
          string lastValidated=ReadString(root, FieldLastValidatedUtc);
          if(string.IsNullOrEmpty(lastValidated)) {
            reason="record has no last-validated timestamp.";
            return null;
          }
          record.LastValidated=DateTime.Parse(lastValidated, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
          if(root.TryGetProperty(FieldActivationLimit, out JsonElement limitElement)&&limitElement.ValueKind==JsonValueKind.Number) {
            record.ActivationLimit=limitElement.GetInt32();
          }
          if(root.TryGetProperty(FieldActivationUsage, out JsonElement usageElement)&&usageElement.ValueKind==JsonValueKind.Number) {
            record.ActivationUsage=usageElement.GetInt32();
          }
          record.IsTrial=root.TryGetProperty(FieldIsTrial, out JsonElement trialElement)&&trialElement.ValueKind==JsonValueKind.True;
          return record;
        }
      } catch(Exception ex) {
        reason="unparseable payload — "+ex.GetType().Name+": "+ex.Message;
        return null;
      }
    }

    /// <summary>
    /// Unlike GetString, this does not check the element kind, because Deserialize has already
    /// checked that the root is an object.
    /// </summary>
    private static string ReadString(JsonElement element, string name) {
      if(!element.TryGetProperty(name, out JsonElement value)||value.ValueKind!=JsonValueKind.String) {
        return null;
      }
      return value.GetString();
    }

    /// <summary>
    /// Writes a record straight to the cache without contacting the server or taking _sync; IsTrial
    /// stays false.
    /// </summary>
    internal void StoreRecord(string licenseKey, string instanceId, string status, DateTime? expiresAt, DateTime lastValidated, int? activationLimit = null, int? activationUsage = null) {
      SaveCache(new LicenseRecord {
        LicenseKey=licenseKey,
        InstanceId=instanceId,
        Status=status,
        ExpiresAt=expiresAt,
        LastValidated=lastValidated,
        ActivationLimit=activationLimit,
        ActivationUsage=activationUsage
      });
    }

    private static string Obfuscate(string text) {
      if(string.IsNullOrEmpty(text)) {
        return string.Empty;
      }
      byte[] bytes=Encoding.UTF8.GetBytes(text);
      for(int i=0;i<bytes.Length;i++) {
        bytes[i]=(byte)(bytes[i]^CacheMask[i%CacheMask.Length]);
      }
      return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Invalid Base64 returns an empty string, which LoadCache treats as an undecodable file.
    /// </summary>
    private static string Deobfuscate(string text) {
      if(string.IsNullOrEmpty(text)) {
        return string.Empty;
      }
      try {
        byte[] bytes=Convert.FromBase64String(text);
        for(int i=0;i<bytes.Length;i++) {
          bytes[i]=(byte)(bytes[i]^CacheMask[i%CacheMask.Length]);
        }
        return Encoding.UTF8.GetString(bytes);
      } catch {
        return string.Empty;
      }
    }

    /// <summary>
    /// Keys longer than 8 characters keep their first and last four. Example: "ABCD1234WXYZ"
    /// becomes "ABCD…WXYZ". Shorter keys are returned whole, and null or empty gives null.
    /// </summary>
    private static string MaskKey(string key) {
      if(string.IsNullOrEmpty(key)) {
        return null;
      }
      if(key.Length>8) {
        return key.Substring(0, 4)+"…"+key.Substring(key.Length-4);
      }
      return key;
    }

    /// <summary>
    /// Redirects are disabled, so a 3xx reaches Post unchanged and is classified as
    /// UnexpectedResponse. The Accept header asks for JSON.
    /// </summary>
    private static HttpClient CreateHttpClient() {
      HttpClientHandler handler=new HttpClientHandler {
  AllowAutoRedirect=false
};
      HttpClient client=new HttpClient(handler) {
  Timeout=TimeSpan.FromSeconds(RequestTimeoutSeconds)
};
      client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
      client.DefaultRequestHeaders.UserAgent.ParseAdd("BatchLayoutGeneratorPro/1.0");
      return client;
    }
    /// <summary>
    /// Changing this mask makes every existing cache file decode to unreadable bytes, so LoadCache
    /// rejects it.
    /// </summary>
    private static readonly byte[] CacheMask=Encoding.UTF8.GetBytes("CACHE_MASK_PLACEHOLDER");
    /// <summary>
    /// One client is shared by all instances for the life of the process.
    /// </summary>
    private static readonly HttpClient Http=CreateHttpClient();
    /// <summary>
    /// Carries Post's classification, the raw HTTP status and, on Success only, the parsed document
    /// that Dispose releases.
    /// </summary>
    private sealed class LicenseResponse: IDisposable {
      public ResponseKind StatusCode;
      public JsonDocument Document;
      public int HttpStatus;
      public void Dispose() {
        Document?.Dispose();
      }
    }
    /// <summary>
    /// Mutable record shared between the cache and its callers. LastValidated comes from the
    /// injected UTC clock, and empty strings rather than nulls mark missing text.
    /// </summary>
    private sealed class LicenseRecord {
      public string LicenseKey { get; set; } = string.Empty;
      public string InstanceId { get; set; } = string.Empty;
      public string Status { get; set; } = string.Empty;
      public DateTime? ExpiresAt { get; set; }
      public DateTime LastValidated { get; set; }
      public int? ActivationLimit { get; set; }
      public int? ActivationUsage { get; set; }
      public bool IsTrial { get; set; }
    }
    /// <summary>
    /// Post starts from Unreachable, so any early return without a response reports it.
    /// </summary>
    private enum ResponseKind {
      Unreachable,
      UnexpectedResponse,
      Success,
      ServerError
    }
  }
}
