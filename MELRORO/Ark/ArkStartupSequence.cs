/*
 * Runs the account startup fetches against the ARK REST services. RunAsync starts three concurrent
 * branches: the user/policy/account chain, amount units and mails. Every fetch logs its path to
 * CallLog and stores the response Data in ArkAccountState under a key. The main chain loads
 * settings, users and currencies, resolves and validates the user's currency and generic policies,
 * and hands an ArkAccountSelection to the caller's callback. It then refreshes financials and
 * order lists into ArkAccountBook while alerts load alongside. RefreshAccountAsync can also be
 * called later; when the book's EndRefresh reports true it raises RefreshAgain.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark;

internal sealed class ArkStartupSequence
{
	private readonly ArkSession _session;

	private readonly ArkAccountState _state;

	private readonly ArkAccountBook _book;

	/// <summary>
	/// FetchAsync appends "service/path" here, query included, before each request, so the queue
	/// holds the issue order across all parallel branches.
	/// </summary>
	internal ConcurrentQueue<string> CallLog { get; } = new ConcurrentQueue<string>();

	internal ArkStartupSequence(ArkSession session, ArkAccountState state, ArkAccountBook book = null)
	{
		_session = session;
		_state = state;
		_book = book;
	}

	internal async Task RunAsync(Func<ArkAccountSelection, Task> selectAccount, CancellationToken ct)
	{
		// WhenAll rethrows a failure from any branch, so a rejected policy check fails the whole
		// startup even though the other fetches finish.
		Task shared = Task.Run(() => UsersPoliciesAndAccountAsync(selectAccount, ct), ct);
		Task amountUnits = Task.Run(() => FetchAsync("admin", "amountUnit", "amountUnit", ct), ct);
		// The mail window starts one month back, shifted by the server GMT offset; with no session
		// Info the offset passed is null.
		Task mails = Task.Run(() => FetchAsync("admin", "email" + BuildMailQuery(DateTime.UtcNow, _session.Info?.ServerGmtOffset), "email", ct), ct);
		await Task.WhenAll(shared, amountUnits, mails).ConfigureAwait(continueOnCapturedContext: false);
	}

	internal Action<JToken> CurrenciesLoaded { get; set; }

	/// <summary>
	/// Passed into ArkCurrencyPolicy.FromDetails when the currency policy details are parsed.
	/// </summary>
	internal Func<long, bool> SymbolExists { get; set; }

	private async Task UsersPoliciesAndAccountAsync(Func<ArkAccountSelection, Task> selectAccount, CancellationToken ct)
	{
		await FetchAsync("admin", "publicSettings", "publicSettings", ct).ConfigureAwait(continueOnCapturedContext: false);
		// Both must be stored before "user" is read from state for ArkUserInfo.FromUsers and
		// before "publicSettings" supplies the selection flags.
		await FetchAsync("admin", "user", "user", ct).ConfigureAwait(continueOnCapturedContext: false);
		ArkApiResponse currencyList = await FetchAsync("admin", "currency?withDetail=false", "currency", ct).ConfigureAwait(continueOnCapturedContext: false);
		if (currencyList == null || currencyList.Failed || !currencyList.Success)
		{
			throw new InvalidOperationException($"ARK currency list failed: {currencyList}");
		}
		// Runs before any policy is resolved, so currency handlers are in place before
		// SymbolExists is consulted during policy parsing.
		CurrenciesLoaded?.Invoke(currencyList.Data);
		long userId = _session.UserId;
		ArkUserInfo arkUserInfo = ArkUserInfo.FromUsers(_state.Get("user"), userId);
		if (arkUserInfo == null)
		{
			ArkLog.Warn($"ARK user list has no row for our account {userId}; policies cannot be selected");
		}
		// The generic policy request starts here but is awaited later, overlapping the branch,
		// bank and currency-policy fetches. With no user row or a non-positive id, a completed
		// null result is used instead, and GenericOk later rejects it.
		Task<ArkApiResponse> generic = ((arkUserInfo != null && arkUserInfo.GenericPolicyId > 0) ? FetchAsync("admin", $"dealer/policy/1/{arkUserInfo.GenericPolicyId}", "clientGenericPolicy", ct) : Task.FromResult<ArkApiResponse>(null));
		await Task.WhenAll(FetchAsync("admin", "branch", "branch", ct), FetchAsync("admin", "bank", "bank", ct), generic, FetchAsync("admin", "currency/policy/1", "clientCurrencyPolicies", ct)).ConfigureAwait(continueOnCapturedContext: false);
		// The missing-row error is thrown only after the parallel fetches finish, so their data
		// still reaches state.
		if (arkUserInfo == null)
		{
			throw new InvalidOperationException($"ARK account {userId} cannot be selected: the user list has no row for it");
		}
		// The user's currency policy must appear in the clientCurrencyPolicies list just fetched,
		// matched on "id" or "policyId".
		if (arkUserInfo.CurrencyPolicyId <= 0 || !ListContainsPolicy(_state.Get("clientCurrencyPolicies"), arkUserInfo.CurrencyPolicyId))
		{
			throw new InvalidOperationException($"ARK account {userId} cannot be selected: currency policy {arkUserInfo.CurrencyPolicyId} is not in the client policy list");
		}
		ArkApiResponse details = await FetchAsync("admin", $"currency/policy/{arkUserInfo.CurrencyPolicyId}/1", "clientCurrencyPolicyDetails", ct).ConfigureAwait(continueOnCapturedContext: false);
		if (details == null || details.Failed || !details.Success)
		{
			throw new InvalidOperationException($"ARK account {userId} cannot be selected: currency policy {arkUserInfo.CurrencyPolicyId} details unavailable ({details})");
		}
		ArkCurrencyPolicy currencyPolicy = ArkCurrencyPolicy.FromDetails(arkUserInfo.CurrencyPolicyId, details.Data, SymbolExists);
		ArkApiResponse genericPolicyResponse = await generic.ConfigureAwait(continueOnCapturedContext: false);
		// A failed first generic fetch, or one whose Data is not an object, gets one more request
		// when the id is positive.
		if (!GenericOk(genericPolicyResponse) && arkUserInfo.GenericPolicyId > 0)
		{
			genericPolicyResponse = await FetchAsync("admin", $"dealer/policy/1/{arkUserInfo.GenericPolicyId}", "clientGenericPolicy", ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		if (!GenericOk(genericPolicyResponse))
		{
			throw new InvalidOperationException($"ARK account {userId} cannot be selected: generic policy {arkUserInfo.GenericPolicyId} unavailable ({genericPolicyResponse?.ToString() ?? "no id"})");
		}
		ArkGenericPolicy genericPolicy = ArkGenericPolicy.Parse(arkUserInfo.GenericPolicyId, genericPolicyResponse.Data);
		JToken publicSettings = _state.Get("publicSettings");
		ArkAccountSelection arkAccountSelection = new ArkAccountSelection
		{
			UserId = userId,
			User = arkUserInfo,
			CurrencyPolicy = currencyPolicy,
			GenericPolicy = genericPolicy,
			RefScriptFromPnL = ArkSpaceStation.GetBool(publicSettings, "refscriptfrompnl"),
			CalculateHoldingMarginLive = ArkSpaceStation.GetBool(publicSettings, "calculateholdingmarginlive")
		};
		// The callback completes before alerts and the account refresh start, so it sees the
		// selection before the book is filled.
		if (selectAccount != null)
		{
			await selectAccount(arkAccountSelection).ConfigureAwait(continueOnCapturedContext: false);
		}
		Task alerts = Task.Run(async delegate
		{
			await FetchAsync("trading", $"priceAlerts/{userId}", "priceAlerts", ct).ConfigureAwait(continueOnCapturedContext: false);
			await FetchAsync("trading", $"frequentAlerts/{userId}", "frequentAlerts", ct).ConfigureAwait(continueOnCapturedContext: false);
		}, ct);
		// The financial refresh and the alert fetches run concurrently, and the method awaits both
		// before returning.
		await RefreshAccountAsync(userId, ArkRefresh.Financials, ct).ConfigureAwait(continueOnCapturedContext: false);
		await alerts.ConfigureAwait(continueOnCapturedContext: false);
	}

	private static bool GenericOk(ArkApiResponse r)
	{
		if (r != null && !r.Failed && r.Success)
		{
			return r.Data is JObject;
		}
		return false;
	}

	private static bool ListContainsPolicy(JToken list, long policyId)
	{
		return list is JArray source && source.Any((JToken r) => ArkJson.Long(r, "id", "policyId") == policyId);
	}

	internal Task RefreshAccountAsync(long userId, CancellationToken ct)
	{
		return RefreshAccountAsync(userId, ArkRefresh.Financials, ct);
	}

	internal async Task RefreshAccountAsync(long userId, ArkRefresh scope, CancellationToken ct)
	{
		// The enum's zero value means nothing to refresh. Any other scope fetches the four trading
		// lists, and only Financials also fetches userFinancials.
		if (scope == default)
		{
			return;
		}
		// BeginRefresh is paired with EndRefresh in finally, so the book's refresh bracket closes
		// even when a fetch throws or is cancelled.
		_book?.BeginRefresh();
		try
		{
			if (scope == ArkRefresh.Financials)
			{
				ArkApiResponse r = await FetchAsync("financialStandings", $"userFinancials/{userId}", "userFinancials", ct).ConfigureAwait(continueOnCapturedContext: false);
				if (Ok(r))
				{
					_book?.ApplyFinancials(r.Data);
				}
			}
			ArkApiResponse r2 = await FetchAsync("trading", $"trading/{userId}", "openPositions", ct).ConfigureAwait(continueOnCapturedContext: false);
			if (Ok(r2, allowNotFound: true))
			{
				_book?.ApplyOpenPositions(r2.Data);
			}
			ArkApiResponse r3 = await FetchAsync("trading", $"entryOrder/{userId}", "entryOrders", ct).ConfigureAwait(continueOnCapturedContext: false);
			if (Ok(r3, allowNotFound: true))
			{
				_book?.ApplyEntryOrders(r3.Data);
			}
			ArkApiResponse r4 = await FetchAsync("trading", $"client/trading/getClientPendingOrders/{userId}", "pendingOrders", ct).ConfigureAwait(continueOnCapturedContext: false);
			if (Ok(r4, allowNotFound: true))
			{
				_book?.ApplyPendingOrders(r4.Data);
			}
			ArkApiResponse r5 = await FetchAsync("trading", $"sltp/{userId}", "sltpOrders", ct).ConfigureAwait(continueOnCapturedContext: false);
			if (Ok(r5, allowNotFound: true))
			{
				_book?.ApplySltpOrders(r5.Data);
			}
		}
		finally
		{
			if (_book != null && _book.EndRefresh())
			{
				// Re-runs with the same scope when the book reports that it needs another pass.
				RefreshAgain?.Invoke(scope);
			}
		}
	}

	internal Action<ArkRefresh> RefreshAgain { get; set; }

	/// <summary>
	/// A response is usable when it has JSON, did not fail and is not unauthorized. Unsuccessful
	/// responses pass only with allowNotFound, and only when Data is missing, null or an empty
	/// array and the status is 2xx. For example, an empty array with status 204 passes, while the
	/// same body with status 404 is rejected.
	/// </summary>
	private static bool Ok(ArkApiResponse r, bool allowNotFound = false)
	{
		if (r == null || r.Failed || r.Json == null || r.IsUnauthorized)
		{
			return false;
		}
		if (r.Success)
		{
			return true;
		}
		if (!allowNotFound)
		{
			return false;
		}
		JToken data = r.Data;
		if (data != null && data.Type != JTokenType.Null && !(data is JArray { Count: 0 }))
		{
			return false;
		}
		int? statusCode = (int?)r.StatusCode;
		if (statusCode.HasValue)
		{
			int status = statusCode.GetValueOrDefault();
			if (status >= 200)
			{
				return status < 300;
			}
		}
		return false;
	}

	private async Task<ArkApiResponse> FetchAsync(string service, string path, string key, CancellationToken ct)
	{
		CallLog.Enqueue(service + "/" + path);
		ArkApiResponse arkApiResponse = await _session.Rest.GetAsync(service, path, ct).ConfigureAwait(continueOnCapturedContext: false);
		// State is written even when Success is false, as long as the call did not fail and JSON
		// came back, so an unsuccessful reply overwrites earlier data under the same key.
		if (!arkApiResponse.Failed && arkApiResponse.Json != null)
		{
			_state.Set(key, arkApiResponse.Data);
		}
		// The log line drops the query string.
		string text = path.Split('?')[0];
		ArkLog.Info($"GET {service}/{text} -> {arkApiResponse}");
		return arkApiResponse;
	}

	/// <summary>
	/// Builds the fromDate/toDate query for the mail list. The lower bound is the current time to
	/// the whole second, minus one month, plus the server's GMT offset in hours. For example, with
	/// an offset of "+3" it becomes one month back plus three hours. The upper bound is
	/// DateTime.MaxValue, leaving the range open-ended. Both values are URL-encoded.
	/// </summary>
	internal static string BuildMailQuery(DateTime utcNow, string serverGmtOffset)
	{
		DateTime nowWholeSeconds = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, utcNow.Minute, utcNow.Second);
		DateTime fromServerTime = nowWholeSeconds.AddMonths(-1).AddHours(ArkFormat.ParseGmtOffset(serverGmtOffset));
		DateTime maxValue = DateTime.MaxValue;
		return "?fromDate=" + HttpUtility.UrlEncode(ArkFormat.FormatServerDateTime(fromServerTime)) + "&toDate=" + HttpUtility.UrlEncode(ArkFormat.FormatServerDateTime(maxValue));
	}
}
