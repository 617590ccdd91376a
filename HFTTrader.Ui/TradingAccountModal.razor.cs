/*
 * Runs a modal wizard that creates a new trading account or edits an existing one. The user picks
 * a connector, fills its settings, can run a live connection check, chooses symbols and then
 * reviews everything. All wizard state sits in private fields that the hand-built render tree
 * reads on every render; StepValid and CanSave decide which rail jumps, Next clicks and Save
 * clicks are allowed. Validate fills the Symbols step with discovered symbols and keeps any
 * earlier picks. Save writes the account, its colour, the last probe result and, for connectors
 * with trading capabilities, the trading settings. A JavaScript module places the colour popover
 * and calls ClosePopover on outside clicks.
 */
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;
using MELRORO;

namespace HFTTrader.Ui;

/// <summary>
/// Create-or-edit a trading account as a guided wizard:
/// Connector → Settings → Validate → Symbols → Review.
///
/// Editing has no connector to pick, so the rail drops to Settings → Validate → Symbols → Review.
///
/// The connector grid, the settings form and the Folder dropdown all come from <see cref="TcAccountStore"/>
/// and MELRORO's own registry, so an adapter that ships tomorrow works here without this form being touched.
/// </summary>
public class TradingAccountModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Value of the last folder dropdown item; OnFolderChanged checks for it first, so it must
    /// never clash with a real folder id.
    /// </summary>
    private const string NewFolderSentinel = "__new__";
    /// <summary>
    /// Popover size in pixels, passed to hftPop.anchor so the module can place a box of this size
    /// under the swatch button.
    /// </summary>
    private const int ColorPopWidth = 288;
    private const int ColorPopHeight = 160;

    /// <summary>null shows an "Add trading account" wizard; set to an account, shows a wizard over that one.</summary>
    [Parameter] public TCAccountRecord? Account { get; set; }
    /// <summary>
    /// Invoked after a successful Save and by the close button and overlay click; the modal never
    /// closes itself.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>A connector type name to start on the Settings step: when the caller already knows the
    /// account's connector, the wizard shouldn't ask for it again.</summary>
    [Parameter] public string? PresetTypeName { get; set; }

    /// <summary>
    /// Used only to resolve TradingService on demand, so the form still works when that service is
    /// not registered.
    /// </summary>
    [Inject] private IServiceProvider Sp { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private TcValidationService Validator { get; set; } = default!;
    [Inject] private TcAccountStore Store { get; set; } = default!;

    /// <summary>
    /// Resolved again on every access; GetService returns null when nothing is registered, so every
    /// caller checks for null before using it.
    /// </summary>
    private TradingService? Trading => Sp.GetService(typeof(TradingService)) as TradingService;
    /// <summary>
    /// Parsed with the invariant culture and NumberStyles.Float, so "0.10" gives 0.1, while "0",
    /// "-1", "abc" and "1,5" all give null because of the parse failure or the v &gt; 0 test.
    /// </summary>
    private double? MaxLots => double.TryParse(_maxLotsText, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
    /// <summary>
    /// Shown under the Max lots input on the Review step; the same null test on MaxLots is what
    /// blocks CanSave for trading-capable connectors.
    /// </summary>
    private string? MaxLotsProblem => MaxLots == null ? "Max lots per order must be a number greater than 0." : null;

    private bool IsNew => Account == null;

    /// <summary>MELRORO has no standalone account — an account <i>is</i> a connector plus its settings —
    /// so adding one implies picking one, and editing one never does.</summary>
    private static readonly Step[] AddSteps  = { Step.Connector, Step.Settings, Step.Validate, Step.Symbols, Step.Review };
    private static readonly Step[] EditSteps = { Step.Settings, Step.Validate, Step.Symbols, Step.Review };
    /// <summary>
    /// The step list depends only on whether Account is null, so it stays fixed for the modal's
    /// lifetime.
    /// </summary>
    private Step[] Steps => IsNew ? AddSteps : EditSteps;
    /// <summary>
    /// Position of the current step in the active list; every navigation method and the progress
    /// bar index Steps through this value.
    /// </summary>
    private int StepIdx => Array.IndexOf(Steps, _step);
    /// <summary>
    /// Review is the last entry of both step arrays, so this comparison works for both flows.
    /// </summary>
    private bool IsLastStep => _step == Step.Review;

    /// <summary>
    /// Connector is the first member, so a freshly created component has _step set to Connector;
    /// that is how a plain Add wizard starts there.
    /// </summary>
    public enum Step { Connector, Settings, Validate, Symbols, Review }
    private enum SymbolMode { All, None, Pick }

    /// <summary>
    /// Always one of Steps: OnInitialized moves an edit to Settings, and GoTo, Back and Next only
    /// assign members of the active array.
    /// </summary>
    private Step _step;
    private TCAdapterTypeInfo? _type;
    private TcSettingsForm? _form;
    private string? _folderId;
    private bool _colorOpen;
    private ElementReference _colorBtn;
    /// <summary>
    /// Created on the first popover open and reused after that; Dispose releases it, along with the
    /// reference given to hftPop.watch.
    /// </summary>
    private DotNetObjectReference<TradingAccountModal>? _self;
    private bool _autoStart;
    private string? _error;
    private bool _tradingOn;
    private bool _validating;
    /// <summary>
    /// Last probe result, or null when none has run since the connector was picked; Save passes it
    /// to RecordValidationProbe either way.
    /// </summary>
    private TCValidationResult? _result;
    private SymbolMode _symbolMode;
    /// <summary>
    /// Set only when typed hex text cannot be normalised; the bad text stays visible in _hexText
    /// while _color keeps its previous value.
    /// </summary>
    private bool _hexBad;
    private string _hexText = "";

    private string _name = "";
    private string _color = "gray";

    /// <summary>The colour popover's position style as placed by <c>hftPop.anchor</c>; <c>""</c> while
    /// it's closed or when placing it failed.</summary>
    private string _colorPos = "";

    /// <summary>
    /// Starting text for a new account; when editing with TradingService available, OnInitialized
    /// replaces it with the stored value.
    /// </summary>
    private string _maxLotsText = "0.10";
    /// <summary>
    /// Replaced wholesale by each progress callback during Validate, and cleared when a run starts
    /// or the connector changes.
    /// </summary>
    private List<TcProgressStage> _stages = new();
    private string _symbolFilter = "";
    /// <summary>
    /// The symbol list behind the Symbols step. Each item's AutoSubscribe flag holds the user's
    /// pick, and in Pick mode the list is serialised exactly as it is on save.
    /// </summary>
    private List<TCSymbolConfig> _discovered = new();

    /// <summary>
    /// Builds a new list on each access by dropping system fields. The Settings pane, the rail
    /// subtitle and the secret-field note all count or list from it.
    /// </summary>
    private IReadOnlyList<TCAdapterPropertySchema> VisibleFields =>
        _form != null
            ? _form.Fields.Where(f => !TcSettingsForm.IsSystemField(f)).ToList()
            : Array.Empty<TCAdapterPropertySchema>();

    /// <summary>
    /// Case-insensitive substring match on the key or the name; for example, a filter of "usd"
    /// keeps "EURUSD". The filter affects only what is displayed and never changes which items are
    /// picked.
    /// </summary>
    private IEnumerable<TCSymbolConfig> FilteredSymbols =>
        _symbolFilter.Length == 0
            ? _discovered
            : _discovered.Where(s => s.SymbolKey.Contains(_symbolFilter, StringComparison.OrdinalIgnoreCase)
                                  || s.Name.Contains(_symbolFilter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The edit path loads everything from the stored account and returns early. The add path only
    /// checks for a preset connector; otherwise the fields keep their initial values.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Account is { } a)
        {
            _name = a.Name;
            _folderId = a.FolderId;
            // Goes through SetPick instead of assigning _color, so the hex text box and the
            // bad-hex flag start in step with the stored colour.
            SetPick(Store.ColorOf(a.Id));
            _step = Step.Settings;
            _autoStart = a.AutoStartOnBoot;
            // Without TradingService the trading fields keep their defaults: _tradingOn stays
            // false and _maxLotsText stays "0.10".
            if (Trading is { } trading)
            {
                var settings = trading.Settings(a.Id);
                _tradingOn = settings.Enabled;
                // The "0.00###" format keeps at least two decimals and up to five: 0.1 shows as
                // "0.10", 0.12345 as "0.12345", and 1.234567 rounds to "1.23457".
                _maxLotsText = settings.MaxLots.ToString("0.00###", CultureInfo.InvariantCulture);
            }
            // Can be null when the stored adapter type no longer resolves; _form then stays null,
            // so the Settings step is invalid and CanSave is false.
            _type = TcAccountStore.AdapterType(a.AdapterType);
            if (_type != null)
            {
                _form = TcSettingsForm.ForEdit(_type, a.SettingsJson);
            }
            LoadStoredSymbols(a);
            return;
        }

        // A preset connector starts the wizard on Settings instead of making the user pick it again.
        // A preset that doesn't match a registered adapter (an unknown/stale name) falls back to the
        // Connector step, the normal Add wizard's behaviour.
        if (!string.IsNullOrEmpty(PresetTypeName) && TcAccountStore.AdapterType(PresetTypeName) is { } preset)
        {
            // PickType checks IsNew, which is true on this path, so it builds a fresh form before
            // the step moves past Connector.
            PickType(preset);
            _step = Step.Settings;
        }
    }

    /// <summary>A stored symbol list survives re-validating, so editing a quote account doesn't silently
    /// revert to "all". MELRORO models "no list" as all symbols, hence the separate flag.</summary>
    private void LoadStoredSymbols(TCAccountRecord a)
    {
        // A blank stored list means every symbol. The update path in Save writes an empty string
        // in All mode, and this check reads it back as All.
        if (string.IsNullOrWhiteSpace(a.SymbolsJson))
        {
            _symbolMode = SymbolMode.All;
            return;
        }
        try
        {
            // Unreadable JSON is swallowed and leaves an empty list, which the next line turns
            // into None mode, the same as a stored "[]".
            _discovered = JsonSerializer.Deserialize<List<TCSymbolConfig>>(a.SymbolsJson) ?? new();
        }
        catch { _discovered = new(); }
        // Pick mode is chosen only when the stored list has items, so the Pick button, which is
        // disabled on an empty list, never starts selected with nothing to show.
        _symbolMode = _discovered.Count == 0 ? SymbolMode.None : SymbolMode.Pick;
    }

    /// <summary>Picking a connector changes the schema under the settings and which symbols apply, so its
    /// downstream state resets with it. Only reachable while adding: editing never renders the Connector step.</summary>
    private void PickType(TCAdapterTypeInfo t)
    {
        if (!IsNew)
        {
            return;
        }
        // Clicking the card that is already selected keeps the current form edits and validation
        // result instead of resetting them.
        if (_type?.TypeName == t.TypeName)
        {
            return;
        }
        _type = t;
        // The new form replaces any edits made under the previous connector, and the probe result,
        // stages and symbols go with it because they belong to the old adapter.
        _form = TcSettingsForm.ForNew(t);
        _result = null;
        _stages.Clear();
        _discovered.Clear();
        _symbolMode = SymbolMode.All;
        _error = null;
    }

    // ---- colour ----------------------------------------------------------------------------

    /// <summary>Toggles the picker popover, placed under its swatch button by <c>hftPop.anchor</c>; opening
    /// it also registers the module's outside-click watcher, which calls <see cref="ClosePopover"/>.</summary>
    private async Task ToggleColorPicker()
    {
        if (_colorOpen)
        {
            await CloseColorPicker();
            return;
        }
        // Created once and kept for later openings, so every watch call passes the same .NET
        // reference.
        _self ??= DotNetObjectReference.Create(this);
        // Placement errors are swallowed: the popover still opens with an empty style instead of
        // failing the click.
        try { _colorPos = await Js.InvokeAsync<string>("hftPop.anchor", _colorBtn, ColorPopWidth, ColorPopHeight); }
        catch { _colorPos = ""; }
        // Set after the position is known, so the first render of the popover already has its
        // style.
        _colorOpen = true;
        // If registering the watcher fails, the popover stays open; the backdrop click and a
        // second toggle can still close it.
        try { await Js.InvokeVoidAsync("hftPop.watch", _self); }
        catch { }
    }

    /// <summary>Closes the popover and tells the module to detach its outside-click watcher.</summary>
    private async Task CloseColorPicker()
    {
        // The flag is cleared before the JS call, so the popover disappears on the next render
        // even if unwatch throws.
        _colorOpen = false;
        try { await Js.InvokeVoidAsync("hftPop.unwatch"); } catch { }
    }

    /// <summary>Invoked by the module's outside-click watcher to clear the open flag from the .NET side.</summary>
    [JSInvokable]
    public Task ClosePopover()
    {
        _colorOpen = false;
        // JavaScript calls this outside Blazor's event handling, so no render happens by itself;
        // InvokeAsync runs StateHasChanged on the component's dispatcher.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Text shown in the popover footer: "None" for the unset colour, otherwise the stored value as
    /// it is.
    /// </summary>
    private string ColorLabel => AccountPalette.IsUnset(_color) ? "None" : _color;

    /// <summary>A stored custom value that's none of the presets, labelled as it is rather than faking one
    /// of them being on.</summary>
    private bool IsCustom => !AccountPalette.IsUnset(_color) && AccountPalette.Defaults.All(d => d.Item2 != _color);

    /// <summary>
    /// A swatch choice applies and closes the picker at once; custom inputs go through SetPick
    /// alone and leave the picker open.
    /// </summary>
    private async Task PickColor(string value)
    {
        SetPick(value);
        await CloseColorPicker();
    }

    /// <summary>
    /// Normalises first and then mirrors the result into the hex text box, except for the unset
    /// colour, which shows an empty box; any earlier bad-hex mark is cleared.
    /// </summary>
    private void SetPick(string value)
    {
        _color = AccountPalette.Normalize(value);
        _hexText = AccountPalette.IsUnset(_color) ? "" : _color;
        _hexBad = false;
    }

    private void OnCustomColor(ChangeEventArgs e)
    {
        SetPick(e.Value?.ToString() ?? "");
    }

    /// <summary>
    /// Handles typed hex on change: blank text clears the error and keeps the colour, and a missing
    /// "#" is added before normalising, so "ff8800" is tried as "#ff8800". A null result marks the
    /// box bad and leaves _color as it was.
    /// </summary>
    private void OnHexTyped(ChangeEventArgs e)
    {
        var raw = (e.Value?.ToString() ?? "").Trim();
        _hexText = raw;
        if (raw.Length == 0) { _hexBad = false; return; }
        var norm = AccountPalette.NormalizeHex(raw.StartsWith('#') ? raw : "#" + raw);
        if (norm == null)
        {
            _hexBad = true;
            return;
        }
        SetPick(norm);
    }

    /// <summary>The connector's own README, as a tab; the copy ships with MELRORO, so this works for any
    /// registered connector.</summary>
    private void OpenReadme(TCAdapterTypeInfo t)
    {
        // The tab key is built from the type name, so every connector's README has its own key.
        St.OpenTab("cx:" + t.TypeName, "readme", t.DisplayName + " · README", t.TypeName + " README (MELRORO)");
    }

    // ---- folder ----------------------------------------------------------------------------

    private IReadOnlyList<Dropdown.Item> FolderItems =>
        new[] { new Dropdown.Item("", "— root —", false) }
            .Concat(Store.Folders.Select(f => new Dropdown.Item(f.Id, f.Name, false)))
            .Append(new Dropdown.Item(NewFolderSentinel, "＋ New folder…", true))
            .ToList();

    /// <summary>Selecting "＋ New folder…" creates one (named "Folder N") and selects it.</summary>
    private void OnFolderChanged(string? v)
    {
        // Picking the sentinel never stores it: a new folder is created and its id selected, or on
        // failure the error shows and _folderId keeps its previous value.
        if (v == NewFolderSentinel)
        {
            try { _folderId = Store.CreateFolder(NextFolderName()).Id; }
            catch (Exception ex) { _error = ex.Message; }
            return;
        }
        // The root item's empty value maps to null, which Save turns into clearFolder on update.
        _folderId = v is { Length: > 0 } ? v : null;
    }

    /// <summary>Next free "Folder N".</summary>
    private string NextFolderName()
    {
        // Counting starts at the folder count plus one and steps past taken names. For example,
        // "Folder 1" and "Folder 3" give a count of 2, so n starts at 3, which is taken, and
        // "Folder 4" is returned.
        var n = Store.Folders.Count + 1;
        while (Store.Folders.Any(f => f.Name == $"Folder {n}")) n++;
        return $"Folder {n}";
    }

    /// <summary>
    /// Null for a null id or an id not found among the folders; the Review pane shows "root" for
    /// either.
    /// </summary>
    private string? FolderName(string? id) => id == null ? null : Store.Folders.FirstOrDefault(f => f.Id == id)?.Name;

    // ---- capability copy -------------------------------------------------------------------

    private static bool IsNumeric(TCAdapterPropertySchema f) =>
        f.PropertyType is "int" or "long" or "double";

    /// <summary>
    /// Lists only the flags the adapter declares, in a fixed order. For example, account and quotes
    /// give "account · quotes"; with no flags set, the line reads "capabilities declared at
    /// connect".
    /// </summary>
    private static string CapsLine(TCAdapterTypeInfo t)
    {
        var c = t.FeatureFlags;
        var parts = new List<string>();
        if (c.EnabledAccountBase)      parts.Add("account");
        if (c.EnabledSymbolInfoBase)   parts.Add("symbols");
        if (c.EnabledQuoteBase)        parts.Add("quotes");
        if (c.EnabledOHLCVBase)        parts.Add("ohlcv");
        if (c.EnabledTradesBase)       parts.Add("trades");
        if (c.EnabledTradesHistoryBase) parts.Add("history");
        if (c.EnabledOrdersBase)       parts.Add("orders");
        if (c.EnabledServersBase)      parts.Add("servers");
        return parts.Count == 0 ? "capabilities declared at connect" : string.Join(" · ", parts);
    }

    /// <summary>
    /// ERROR and FATAL share the error style, and every level without its own case, INFO included,
    /// falls back to the info style.
    /// </summary>
    private static string LogClass(TCLogLevel l) => l switch
    {
        TCLogLevel.ERROR or TCLogLevel.FATAL => "ll-err",
        TCLogLevel.WARN => "ll-warn",
        TCLogLevel.DEBUG => "ll-dbg",
        _ => "ll-info",
    };

    // ---- steps -----------------------------------------------------------------------------

    private string StepName(Step s) => s switch
    {
        Step.Connector => "Connector",
        Step.Settings => "Settings",
        Step.Validate => "Validate",
        Step.Symbols => "Symbols",
        _ => "Review",
    };

    /// <summary>
    /// The small subtitle under each rail step; for Validate it reads "optional" until a result
    /// exists, and for Review it reads "add" or "save" depending on the flow.
    /// </summary>
    private string StepSub(Step s) => s switch
    {
        Step.Connector => _type?.TypeName ?? "pick one",
        Step.Settings => _form == null ? "—" : $"{VisibleFields.Count} fields",
        Step.Validate => _result == null ? "optional" : _result.Success ? "passed" : "failed",
        Step.Symbols => SymbolSummary(),
        _ => IsNew ? "add" : "save",
    };

    /// <summary>
    /// In Pick mode it counts flagged items in the whole discovered list, not only those matching
    /// the filter; for example, 12 flagged shows as "12 picked".
    /// </summary>
    private string SymbolSummary() => _symbolMode switch
    {
        SymbolMode.All => "all",
        SymbolMode.None => "none",
        _ => Fmt.N0(_discovered.Count(s => s.AutoSubscribe)) + " picked",
    };

    /// <summary>
    /// Validate and Symbols always count as complete, so neither the check nor a symbol choice
    /// blocks moving on. Review counts as complete only when the account can be saved.
    /// </summary>
    private bool StepValid(Step s) => s switch
    {
        Step.Connector => _type != null,
        Step.Settings => _form != null && _form.Problems().Count == 0,
        Step.Validate => true,
        Step.Symbols => true,
        _ => CanSave,
    };

    /// <summary>
    /// Requires a connector, a form with no problems and a free name (the account's own id is
    /// passed so an unchanged name still counts as free). A valid Max lots is needed only when
    /// TradingService exists and the connector has trading capabilities.
    /// </summary>
    private bool CanSave => _type != null
        && _form != null
        && _form.Problems().Count == 0
        && Store.NameAvailable(_name, Account?.Id)
        && (Trading == null || !TradingService.CapsFor(_type.TypeName).Any || MaxLots.HasValue);

    /// <summary>
    /// Moving back or staying put is always allowed. Moving forward by any distance needs only the
    /// current step to be valid, so a clean Settings step can jump straight to Review, where
    /// CanSave still guards the Save button.
    /// </summary>
    private void GoTo(Step s)
    {
        if (Array.IndexOf(Steps, s) > StepIdx && !StepValid(_step)) return;
        _step = s;
        _error = null;
    }

    private void Back()
    {
        // Does nothing on the first step, but still clears any error message.
        if (StepIdx > 0) _step = Steps[StepIdx - 1];
        _error = null;
    }

    private void Next()
    {
        // Refuses to move past an invalid step or beyond Review; the footer also disables the
        // button in that state.
        if (StepValid(_step) && !IsLastStep) _step = Steps[StepIdx + 1];
        _error = null;
    }

    // ---- validation ------------------------------------------------------------------------

    /// <summary>Optional in both flows, as in MELRORO itself. Runs the connector's connect → account →
    /// symbols → quotes flow and disconnects, showing each stage live as it reports in.</summary>
    private async Task Validate()
    {
        // The _validating guard stops a second click from starting a parallel run while one is
        // still in progress.
        if (_type == null || _form == null || _validating)
        {
            return;
        }
        _validating = true;
        _error = null;
        _stages.Clear();
        _result = null;
        // Renders now so "Connecting…" and the cleared stage table show before the first await.
        StateHasChanged();

        // For an existing account, send the edited secrets merged onto its stored ones: the form
        // deliberately surfaces blanked credentials, which would otherwise fail validation.
        var settings = Account is { } cur
            ? TcSettingsSecrets.ApplyEdit(_type.TypeName, cur.SettingsJson, _form.ToSettingsJson())
            : _form.ToSettingsJson();
        try
        {
            // Progress callbacks may arrive outside the dispatcher, so each one stores a snapshot
            // of the stages and queues a re-render through InvokeAsync without awaiting it.
            _result = await Validator.ValidateAsync(_type.TypeName, settings,
                stages => { _stages = stages.ToList(); InvokeAsync(StateHasChanged); });
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Resets in finally so the button comes back even when ValidateAsync throws; the
            // exception text goes to _error.
            _validating = false;
        }

        // A successful probe has already discovered the symbols: carry the user's existing
        // selection over to the fresh list, then let the Symbols step show the real ones.
        if (_result?.Symbols is { Count: > 0 })
        {
            // Keys are compared case-insensitively: an earlier pick of "EURUSD" re-flags "eurusd"
            // in the fresh list. Picks whose key is no longer reported are dropped.
            var picked = _discovered.Where(s => s.AutoSubscribe)
                .Select(s => s.SymbolKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The symbol mode is left as it was, so an All choice stays All even after new symbols
            // arrive.
            _discovered = _result.Symbols;
            foreach (var s in _discovered)
            {
                if (picked.Contains(s.SymbolKey))
                {
                    s.AutoSubscribe = true;
                }
            }
        }
        // Needed because the final field updates happen after the last awaited call, and nothing
        // else triggers a render.
        StateHasChanged();
    }

    // ---- save ------------------------------------------------------------------------------

    private void Save()
    {
        // The Save button is disabled without these, but the guard keeps the dereferences below
        // from running on a null connector or form.
        if (_type == null || _form == null)
        {
            return;
        }
        _error = null;

        // null = every symbol (MELRORO's rule when the list is absent from the config); a JSON array is a
        // pick list, and none is [] so the account connects but subscribes nothing.
        var symbolsJson = _symbolMode switch
        {
            SymbolMode.All  => (string?)null,
            SymbolMode.None => "[]",
            _ => System.Text.Json.JsonSerializer.Serialize(_discovered),
        };

        try
        {
            if (Account is { } existing)
            {
                // For updates, null becomes an empty string, and clearFolder is set whenever root
                // is selected, so moving an account back to root takes effect.
                Store.UpdateAccount(existing.Id, _name, _form.ToSettingsJson(), _folderId,
                    autoStartOnBoot: _autoStart, symbolsJson: symbolsJson ?? "", clearFolder: _folderId == null);
                Store.SetColor(existing.Id, _color);
                // Called even when _result is null, meaning no check was run during this session.
                Store.RecordValidationProbe(existing.Id, _result);
                // Trading settings are written last, after the account exists under this id; any
                // exception in the calls above skips them.
                SaveTrading(existing.Id);
            }
            else
            {
                // Only the create path sends the connector type; edits never change it because the
                // edit flow has no Connector step.
                var created = Store.CreateAccount(_type.TypeName, _name, _form.ToSettingsJson(), _folderId,
                    autoStartOnBoot: _autoStart, symbolsJson: symbolsJson);
                Store.SetColor(created.Id, _color);
                Store.RecordValidationProbe(created.Id, _result);
                SaveTrading(created.Id);
            }
        }
        catch (Exception ex)
        {
            // On failure the modal stays open with the message and OnClose is not raised, so the
            // user can correct and retry.
            _error = ex.Message;
            return;
        }

        // Raised only after every store call succeeded; the returned task is not awaited.
        OnClose.InvokeAsync();
    }

    private void Close() => OnClose.InvokeAsync();

    /// <summary>Only a connector that can actually trade carries trading settings, so quote-only accounts
    /// keep them untouched.</summary>
    private void SaveTrading(string accountId)
    {
        // Returns early when TradingService is absent, no connector is set, or the connector has
        // no trading capabilities; in those cases nothing about trading settings is written.
        if (Trading is not { } trading || _type == null || !TradingService.CapsFor(_type.TypeName).Any)
        {
            return;
        }
        // MaxLots is only null here when CanSave did not need it. That happens when the connector
        // has no trading caps, and that case already returns above. DefaultMaxLots matches the
        // field's stated default.
        trading.SetSettings(accountId, _tradingOn, MaxLots ?? TradingService.DefaultMaxLots);
    }

    /// <summary>
    /// Dispose is synchronous, so the unwatch call is handed to JsForget.Forget instead of awaited,
    /// and only when the popover is still open. Disposing _self afterwards releases the reference
    /// given to hftPop.watch.
    /// </summary>
    public void Dispose()
    {
        if (_colorOpen)
        {
            try { JsForget.Forget(Js.InvokeVoidAsync("hftPop.unwatch")); } catch { }
        }
        _self?.Dispose();
    }

    // ---- markup ----------------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals, unique within this method, so the renderer can
        // match elements across renders; the panes use their own ranges and ReviewLine opens a
        // region.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        // A click on the dimmed overlay closes the modal; the inner box stops propagation so
        // clicks inside it never reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal wz-modal");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Head: connector badge (edit only), title, mode pill, close.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-head");
        // The connector badge appears only when editing with a resolved adapter type; in the add
        // flow the top row shows the connector name instead.
        if (!IsNew && _type is { } headType)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "wz-head-cx");
            builder.AddAttribute(10, "title", headType.TypeName);
            builder.OpenComponent<ConnectorIcon>(11);
            builder.AddComponentParameter(12, "Type", headType);
            builder.AddComponentParameter(13, "Size", 18);
            builder.CloseComponent();
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "wz-head-cxname");
            builder.AddContent(16, headType.DisplayName);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(17, "h3");
        builder.AddContent(18, IsNew ? "Add trading account" : "Edit trading account — " + _name);
        builder.CloseElement();
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "wz-mode-pill");
        builder.AddContent(21, IsNew ? "WIZARD" : "EDIT");
        builder.CloseElement();
        builder.AddMarkupContent(22, "<span style=\"flex:1\"></span>");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "x");
        builder.AddAttribute(25, "title", "Close");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(27, "×");
        builder.CloseElement();
        builder.CloseElement();

        // Top row: name, folder, colour.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "wz-top");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "wz-tsrow");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "field");
        builder.AddMarkupContent(36, "<label>Account name <span class=\"hint2\">(unique)</span></label>");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "placeholder", "e.g. SIM-1");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(_name));
        // Bound on input rather than change, so the name updates on each keystroke and the
        // NameAvailable test in CanSave reflects it at once.
        builder.AddAttribute(40, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _name = v, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "field");
        builder.AddMarkupContent(43, "<label>Folder</label>");
        builder.OpenComponent<Dropdown>(44);
        builder.AddComponentParameter(45, "Items", FolderItems);
        builder.AddComponentParameter(46, "Value", _folderId ?? "");
        builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFolderChanged));
        builder.AddComponentParameter(48, "Title", "Folder");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "field");
        builder.AddMarkupContent(51, "<label>Colour</label>");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "sympick-btn clpick-btn");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "title", "Pick this account's colour");
        builder.AddAttribute(56, "aria-haspopup", "true");
        builder.AddAttribute(57, "aria-expanded", _colorOpen ? "true" : "false");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleColorPicker));
        // Prevents the button's default action so the toggle only opens and closes the popover.
        builder.AddEventPreventDefaultAttribute(59, "onclick", true);
        // The captured reference is what hftPop.anchor receives to place the popover under this
        // button.
        builder.AddElementReferenceCapture(60, r => _colorBtn = r);
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "cl-sw");
        builder.AddAttribute(63, "style", "color:" + AccountPalette.Css(_color));
        builder.CloseElement();
        builder.AddMarkupContent(64, "<span class=\"cx\">▾</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Add flow only: shows the picked connector's display name, or "no connector" before one
        // is chosen.
        if (IsNew)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "wz-tsbtns");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "wz-count");
            builder.AddContent(69, _type?.DisplayName ?? "no connector");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Body: step rail and the active pane.
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "wz-body");
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "wz-rail");
        // The loop variables are copied into locals so each step's click lambda keeps its own step
        // and not the loop's last value.
        for (var i = 0; i < Steps.Length; i++)
        {
            var index = i;
            var s = Steps[i];
            // A step shows a tick only when it lies before the current one and is valid. For
            // example, on Symbols in the add flow (index 3), Connector, Settings and Validate get
            // ticks if valid; Validate always is.
            var done = index < StepIdx && StepValid(s);
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "wz-step " + (_step == s ? "active" : null) + " " + (done ? "done" : null));
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(s)));
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "wz-bub");
            builder.AddContent(84, done ? "✓" : (index + 1).ToString());
            builder.CloseElement();
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "wz-lab");
            builder.AddContent(87, StepName(s));
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "wz-sub");
            builder.AddContent(90, StepSub(s));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "wz-progress");
        builder.OpenElement(93, "i");
        // Integer percent of the steps reached, including the current one: step 2 of 5 in the add
        // flow gives 40%, and step 1 of 4 when editing gives 25%.
        builder.AddAttribute(94, "style", $"width:{(StepIdx + 1) * 100 / Steps.Length}%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "wz-pane");
        // Each pane is a RenderFragment property, so its markup is rebuilt from current field
        // values on every render.
        switch (_step)
        {
            case Step.Connector: builder.AddContent(97, ConnectorPane); break;
            case Step.Settings:  builder.AddContent(98, SettingsPane); break;
            case Step.Validate:  builder.AddContent(99, ValidatePane); break;
            case Step.Symbols:   builder.AddContent(100, SymbolsPane); break;
            case Step.Review:    builder.AddContent(101, ReviewPane); break;
        }
        // A single error slot shared by folder creation, validation and save failures; any
        // navigation clears it.
        if (_error != null)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "modal-err");
            builder.AddContent(104, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Footer: start-on-launch, step counter, navigation.
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "modal-foot wz-foot");
        builder.OpenElement(110, "label");
        builder.AddAttribute(111, "class", "sym-chk");
        builder.AddAttribute(112, "style", "margin:0");
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "type", "checkbox");
        builder.AddAttribute(115, "checked", BindConverter.FormatValue(_autoStart));
        // Bound on change through a binder, so the checkbox writes _autoStart directly and Save
        // passes it along in both flows.
        builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _autoStart = v, _autoStart));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(117, " start on app launch");
        builder.CloseElement();
        builder.AddMarkupContent(118, "<span style=\"flex:1\"></span>");
        builder.OpenElement(119, "span");
        builder.AddAttribute(120, "class", "wz-count");
        builder.AddContent(121, $"Step {StepIdx + 1} of {Steps.Length} · {StepName(_step)}");
        builder.CloseElement();
        // No Back button on the first step, which is Connector when adding and Settings when
        // editing.
        if (StepIdx > 0)
        {
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "btn");
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddMarkupContent(130, "‹ Back");
            builder.CloseElement();
        }
        // Every step but Review shows Next, disabled while the current step is invalid; Review
        // shows the save button, disabled while CanSave is false.
        if (!IsLastStep)
        {
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "class", "btn primary");
            builder.AddAttribute(133, "disabled", !StepValid(_step));
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            builder.AddMarkupContent(135, "Next ›");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(136, "button");
            builder.AddAttribute(137, "class", "btn primary");
            builder.AddAttribute(138, "disabled", !CanSave);
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddContent(140, IsNew ? "Add account" : "Save changes");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The picker is rendered inside the overlay but outside the modal box. Both of its layers
        // stop click propagation, so clicks on the picker or its backdrop never reach the
        // overlay's close handler.
        if (_colorOpen)
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "sympick-backdrop");
            // Clicking the backdrop closes only the picker and detaches the outside-click watcher.
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColorPicker));
            builder.AddEventStopPropagationAttribute(144, "onclick", true);
            builder.CloseElement();

            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "sympick-pop clpick-pop");
            // Empty while placement has failed, so the popover then falls back to its stylesheet
            // position.
            builder.AddAttribute(148, "style", _colorPos);
            builder.AddEventStopPropagationAttribute(149, "onclick", true);
            builder.AddAttribute(150, "role", "dialog");
            builder.AddAttribute(151, "aria-label", "Account colour");

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "clpick-sec");
            builder.AddMarkupContent(154, "<span class=\"section-label\">Defaults</span>");
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "clpick-grid");
            builder.OpenElement(157, "button");
            // "gray" is the initial colour, and this button is highlighted when the current value
            // equals it exactly.
            builder.AddAttribute(158, "class", _color == "gray" ? "on" : null);
            builder.AddAttribute(159, "type", "button");
            builder.AddAttribute(160, "title", "None — the neutral grey");
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickColor("gray")));
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "cl-sw");
            builder.AddAttribute(164, "style", "color:" + AccountPalette.Css("gray"));
            builder.CloseElement();
            builder.CloseElement();
            foreach (var (label, hex) in AccountPalette.Defaults)
            {
                // Copied into a local so each swatch's click lambda captures its own hex value.
                var h = hex;
                builder.OpenElement(165, "button");
                builder.AddAttribute(166, "class", _color == h ? "on" : null);
                builder.AddAttribute(167, "type", "button");
                builder.AddAttribute(168, "title", label + " " + h);
                builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickColor(h)));
                builder.OpenElement(170, "span");
                builder.AddAttribute(171, "class", "cl-sw");
                builder.AddAttribute(172, "style", "color:" + h);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "clpick-sec");
            builder.AddMarkupContent(176, "<span class=\"section-label\">Custom</span>");
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "clpick-custom");
            builder.OpenElement(179, "input");
            builder.AddAttribute(180, "type", "color");
            builder.AddAttribute(181, "class", IsCustom ? "on" : null);
            builder.AddAttribute(182, "title", "Any colour");
            // The native colour input needs a hex value, so a colour that does not normalise to
            // hex, such as "gray", shows as "#808080".
            builder.AddAttribute(183, "value", AccountPalette.NormalizeHex(_color) ?? "#808080");
            builder.AddAttribute(184, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCustomColor));
            builder.CloseElement();
            builder.OpenElement(186, "input");
            builder.AddAttribute(187, "type", "text");
            builder.AddAttribute(188, "class", _hexBad ? "bad" : null);
            builder.AddAttribute(189, "placeholder", "#rrggbb");
            // Seven characters fit a "#" plus six hex digits.
            builder.AddAttribute(190, "maxlength", "7");
            builder.AddAttribute(191, "spellcheck", "false");
            builder.AddAttribute(192, "value", _hexText);
            // Handled on change, so the hex is checked when the user commits it rather than on
            // each keystroke, and half-typed values are never flagged.
            builder.AddAttribute(193, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnHexTyped));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "sympick-foot");
            builder.OpenElement(197, "span");
            builder.AddContent(198, ColorLabel);
            builder.CloseElement();
            builder.AddMarkupContent(199, "<span>esc to close</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lists every registered adapter type as a card; the selected one is highlighted by comparing
    /// type names, and clicking a card runs PickType.
    /// </summary>
    private RenderFragment ConnectorPane => builder =>
    {
        builder.AddMarkupContent(201, "<div class=\"section-label\">Connector</div>");
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "cx-grid");
        foreach (var t in TcAccountStore.AdapterTypes)
        {
            var ty = t;
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "cx-card " + (_type?.TypeName == ty.TypeName ? "sel" : null));
            builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickType(ty)));
            builder.OpenComponent<ConnectorIcon>(207);
            builder.AddComponentParameter(208, "Type", ty);
            builder.AddComponentParameter(209, "Size", 32);
            builder.CloseComponent();
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "cx-name");
            builder.AddContent(213, ty.DisplayName);
            builder.CloseElement();
            builder.OpenElement(215, "span");
            builder.AddAttribute(216, "class", "cx-type");
            builder.AddContent(217, ty.TypeName);
            builder.CloseElement();
            builder.OpenElement(219, "span");
            builder.AddAttribute(220, "class", "cx-caps");
            builder.AddContent(221, CapsLine(ty));
            builder.CloseElement();
            builder.OpenElement(223, "button");
            builder.AddAttribute(224, "class", "uact cx-info");
            builder.AddAttribute(225, "title", "Open the " + ty.DisplayName + " README in a tab");
            builder.AddAttribute(226, "aria-label", "Open the " + ty.DisplayName + " README in a tab");
            // Stopping propagation keeps a README click from also reaching the card's handler and
            // picking that connector.
            builder.AddEventStopPropagationAttribute(227, "onclick", true);
            builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReadme(ty)));
            builder.AddContent(229, Icons.Book(13, null));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private RenderFragment SettingsPane => builder =>
    {
        // Reached in the add flow before a connector is picked, or when editing an account whose
        // adapter type did not resolve.
        if (_form == null)
        {
            builder.AddMarkupContent(231, "<div class=\"section-label\">Settings</div>");
            builder.AddMarkupContent(232, "<div class=\"wz-count\">Pick a connector first.</div>");
            return;
        }
        builder.OpenElement(233, "div");
        builder.AddAttribute(234, "class", "section-label");
        builder.AddContent(235, _form.Info.DisplayName + " settings");
        builder.CloseElement();

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "pf-card");
        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "class", "pf-head");
        builder.AddContent(242, _form.Info.SettingsTypeName);
        builder.OpenElement(244, "span");
        builder.AddAttribute(245, "class", "pf-subtle");
        builder.AddContent(246, $"— {VisibleFields.Count} fields from MELRORO's schema");
        builder.CloseElement();
        builder.CloseElement();

        // Toggled before each row, so the first row gets the "alt" class and the rows alternate
        // from there.
        var alt = false;
        foreach (var f in VisibleFields)
        {
            var fld = f;
            alt = !alt;
            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "pf-row " + (alt ? "alt" : null));
            builder.OpenElement(251, "span");
            builder.AddAttribute(252, "class", "pf-label");
            builder.AddContent(253, fld.DisplayName);
            builder.OpenElement(255, "span");
            builder.AddAttribute(256, "class", "pf-hint");
            builder.AddContent(257, fld.Name + " · " + fld.PropertyType + (fld.IsRequired ? " · required" : ""));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(262, "span");
            builder.AddAttribute(263, "class", "pf-ctl");
            // Boolean fields get a checkbox whose change event carries a bool; sensitive fields
            // get a password box, and the rest a text box.
            if (fld.PropertyType == "bool")
            {
                builder.OpenElement(264, "label");
                builder.AddAttribute(265, "class", "pf-chk " + (_form.Bool(fld.Name) ? "on" : "off"));
                builder.OpenElement(266, "input");
                builder.AddAttribute(267, "type", "checkbox");
                builder.AddAttribute(268, "checked", _form.Bool(fld.Name));
                builder.AddAttribute(269, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => _form!.SetBool(fld.Name, (bool)(e.Value ?? false))));
                builder.CloseElement();
                builder.AddContent(271, _form.Bool(fld.Name) ? " enabled" : " disabled");
                builder.CloseElement();
            }
            else if (fld.IsSensitive)
            {
                builder.OpenElement(272, "input");
                builder.AddAttribute(273, "class", "pf-in mono");
                builder.AddAttribute(274, "type", "password");
                builder.AddAttribute(275, "autocomplete", "new-password");
                // When editing, the placeholder reads "unchanged" because the value shown is
                // whatever the form holds, and the note below explains what a blank box means.
                builder.AddAttribute(276, "placeholder", _form.IsEdit ? "unchanged" : "");
                builder.AddAttribute(277, "value", _form[fld.Name]);
                builder.AddAttribute(278, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => _form![fld.Name] = e.Value?.ToString() ?? ""));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(279, "input");
                builder.AddAttribute(280, "class", "pf-in " + (IsNumeric(fld) ? "num" : null));
                builder.AddAttribute(281, "value", _form[fld.Name]);
                builder.AddAttribute(282, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => _form![fld.Name] = e.Value?.ToString() ?? ""));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(284, "div");
        builder.AddAttribute(285, "class", "wz-count");
        builder.AddAttribute(286, "style", "margin-top:12px");
        builder.AddMarkupContent(287, "Fields, types and \"required\" come from MELRORO's own property schema — MELRORO derives required "
            + "as \"not nullable and not a string\", so a credential string is not marked required here even "
            + "when the venue demands it.");
        // The secret note appears only when editing and at least one visible field is sensitive.
        if (_form.IsEdit && VisibleFields.Any(f => f.IsSensitive))
        {
            builder.AddContent(288, " A blank secret box means ");
            builder.AddMarkupContent(289, "<b>unchanged</b>: the stored value is never rendered back.");
        }
        builder.CloseElement();

        // The same Problems list gates StepValid for Settings and CanSave, so every message shown
        // here is also what disables Next.
        foreach (var problem in _form.Problems())
        {
            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "class", "modal-err");
            builder.AddContent(292, problem);
            builder.CloseElement();
        }
    };

    private RenderFragment ValidatePane => builder =>
    {
        builder.AddMarkupContent(294, "<div class=\"section-label\">Connection check</div>");
        builder.OpenElement(295, "div");
        builder.AddAttribute(296, "class", "wz-tsbtns");
        builder.AddAttribute(297, "style", "margin-bottom:12px");
        builder.OpenElement(298, "button");
        builder.AddAttribute(299, "class", "btn");
        // The button is disabled during a run, in step with the _validating guard in Validate.
        builder.AddAttribute(300, "disabled", _validating);
        builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Validate));
        builder.AddContent(302, _validating ? "Connecting…" : "Run validation");
        builder.CloseElement();
        if (_result != null)
        {
            builder.OpenElement(303, "span");
            builder.AddAttribute(304, "class", _result.Success ? "wz-pill-ok" : "wz-pill-no");
            // A failed run reads "TIMED OUT" when TimedOut is set, otherwise "FAILED".
            builder.AddContent(305, _result.Success ? "CONNECTED" : _result.TimedOut ? "TIMED OUT" : "FAILED");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Stages appear as soon as the first progress callback arrives, before the final result
        // exists.
        if (_stages.Count > 0)
        {
            builder.OpenComponent<TcStageTable>(306);
            builder.AddComponentParameter(307, "Stages", (IReadOnlyList<TcProgressStage>)_stages);
            builder.CloseComponent();
        }

        // No result yet: the help text shows only while idle, and the rest of the pane is skipped.
        if (_result == null)
        {
            if (!_validating)
            {
                builder.AddMarkupContent(364, "<div class=\"wz-count\">Optional. Validation runs the connector's own connect → account → "
                    + "symbols → quotes flow and disconnects; it is the only way to fill the symbol list below with real symbols.</div>");
            }
            return;
        }

        if (!_result.Success && !string.IsNullOrEmpty(_result.ErrorMessage))
        {
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "modal-err");
            builder.AddContent(310, _result.ErrorMessage);
            builder.CloseElement();
        }

        builder.AddMarkupContent(311, "<div class=\"section-label\">What the connector reported</div>");
        builder.OpenElement(312, "div");
        builder.AddAttribute(313, "class", "wz-rev-line");
        builder.AddMarkupContent(314, "<span>Symbols discovered</span>");
        builder.OpenElement(315, "b");
        builder.AddContent(316, Fmt.N0(_result.SymbolsCount));
        builder.CloseElement();
        builder.CloseElement();

        // Balance appears only when the connector reported one; the currency follows it as
        // reported.
        if (_result.Balance is { } balance)
        {
            builder.OpenElement(317, "div");
            builder.AddAttribute(318, "class", "wz-rev-line");
            builder.AddMarkupContent(319, "<span>Balance</span>");
            builder.OpenElement(320, "b");
            builder.AddContent(321, balance.ToString("#,##0.00") + " " + _result.Currency);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_result.AccountType))
        {
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "wz-rev-line");
            builder.AddMarkupContent(326, "<span>Account type</span>");
            builder.OpenElement(327, "b");
            builder.AddContent(328, _result.AccountType);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "class", "wz-rev-line");
        // The tooltip appears only when a ping time was recorded.
        builder.AddAttribute(331, "title", _result.PingQueriedAt is { } pingAt ? "ping measured " + ConnHealth.Clock(pingAt) : null);
        builder.AddMarkupContent(332, "<span>Endpoint · IP · ping</span>");
        builder.OpenElement(333, "b");
        builder.AddAttribute(334, "class", "wz-endpoint");
        builder.AddContent(335, ConnHealth.Endpoint(_result.HostOrIp, _result.ResolvedIp, _result.PingMs));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(337, "div");
        builder.AddAttribute(338, "class", "wz-rev-line");
        builder.AddMarkupContent(339, "<span>Duration</span>");
        builder.OpenElement(340, "b");
        builder.AddContent(341, $"{_result.Duration.TotalMilliseconds:0} ms");
        builder.CloseElement();
        builder.CloseElement();

        if (_result.Logs.Length != 0)
        {
            builder.AddMarkupContent(342, "<div class=\"section-label\">Connector log</div>");
            builder.OpenElement(343, "div");
            builder.AddAttribute(344, "class", "dock-logs cx-vlogs");
            // Only the last 60 log entries are shown, in their original order.
            foreach (var log in _result.Logs.TakeLast(60))
            {
                builder.OpenElement(345, "div");
                builder.AddAttribute(346, "class", "logline");
                builder.OpenElement(347, "span");
                builder.AddAttribute(348, "class", "lt");
                // The time shows to milliseconds so that closely spaced connector steps can be
                // told apart.
                builder.AddContent(349, log.Ts.ToString("HH:mm:ss.fff"));
                builder.CloseElement();
                builder.OpenElement(351, "span");
                builder.AddAttribute(352, "class", "ll " + LogClass(log.Level));
                builder.AddContent(353, log.Level);
                builder.CloseElement();
                builder.OpenElement(355, "span");
                builder.AddAttribute(356, "class", "lsrc");
                builder.AddContent(357, log.BaseFeature + "." + log.Function);
                builder.CloseElement();
                builder.OpenElement(361, "span");
                builder.AddAttribute(362, "class", "lmsg");
                builder.AddContent(363, log.Message);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    };

    private RenderFragment SymbolsPane => builder =>
    {
        builder.AddMarkupContent(366, "<div class=\"section-label\">Symbols</div>");
        builder.OpenElement(367, "div");
        builder.AddAttribute(368, "class", "sy-toolbar");
        builder.AddAttribute(369, "style", "max-width:none");
        builder.OpenElement(370, "div");
        builder.AddAttribute(371, "class", "sy-viewtog");
        builder.OpenElement(372, "button");
        builder.AddAttribute(373, "class", _symbolMode == SymbolMode.All ? "on" : null);
        builder.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _symbolMode = SymbolMode.All));
        builder.AddContent(375, "All");
        builder.CloseElement();
        builder.OpenElement(377, "button");
        builder.AddAttribute(378, "class", _symbolMode == SymbolMode.None ? "on" : null);
        builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _symbolMode = SymbolMode.None));
        builder.AddContent(380, "None");
        builder.CloseElement();
        builder.OpenElement(382, "button");
        builder.AddAttribute(383, "class", _symbolMode == SymbolMode.Pick ? "on" : null);
        // Pick is disabled while no symbols are known, so it can only be chosen after a stored
        // list or a validation run supplies some.
        builder.AddAttribute(384, "disabled", _discovered.Count == 0);
        builder.AddAttribute(385, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _symbolMode = SymbolMode.Pick));
        builder.AddContent(386, "Pick");
        builder.CloseElement();
        builder.CloseElement();

        // The filter box and the selected count are shown only in Pick mode; the count covers the
        // whole list, not only the filtered rows.
        if (_symbolMode == SymbolMode.Pick)
        {
            builder.OpenElement(387, "div");
            builder.AddAttribute(388, "class", "sy-search");
            builder.AddContent(389, Icons.Search(13, null));
            builder.AddContent(390, " ");
            builder.OpenElement(391, "input");
            builder.AddAttribute(392, "placeholder", "Filter symbols…");
            builder.AddAttribute(393, "value", BindConverter.FormatValue(_symbolFilter));
            builder.AddAttribute(394, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _symbolFilter = v, _symbolFilter));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(396, "span");
            builder.AddAttribute(397, "class", "wz-count");
            builder.AddContent(398, Fmt.N0(_discovered.Count(s => s.AutoSubscribe)) + " / " + Fmt.N0(_discovered.Count) + " selected");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_symbolMode == SymbolMode.All)
        {
            builder.AddMarkupContent(402, "<div class=\"wz-count\">Every symbol the connector offers will be subscribed (MELRORO stores this as no list at all).</div>");
            return;
        }
        if (_symbolMode == SymbolMode.None)
        {
            builder.AddMarkupContent(403, "<div class=\"wz-count\">No symbols subscribed — the account connects but streams nothing.</div>");
            return;
        }
        // Pick mode with nothing to list shows a hint instead of an empty table.
        if (_discovered.Count == 0)
        {
            builder.AddMarkupContent(404, "<div class=\"wz-count\">Run validation on the previous step to discover this connector's symbols.</div>");
            return;
        }

        builder.OpenElement(405, "div");
        builder.AddAttribute(406, "class", "sy-table");
        builder.AddAttribute(407, "style", "max-width:none");
        builder.AddMarkupContent(408, "<div class=\"sy-h\"><span class=\"c-sym\">SYMBOL</span><span class=\"c-desc\">NAME</span>"
            + "<span class=\"c-dig\">DIGITS</span><span class=\"c-sub\">SUBSCRIBE</span></div>");
        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "sy-tbody");
        foreach (var symbol in FilteredSymbols)
        {
            var sym = symbol;
            builder.OpenElement(411, "div");
            builder.AddAttribute(412, "class", "sy-r");
            // Clicking anywhere on the row toggles the symbol's pick in place on the shared list
            // item.
            builder.AddAttribute(413, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => sym.AutoSubscribe = !sym.AutoSubscribe));
            builder.OpenElement(414, "span");
            builder.AddAttribute(415, "class", "c-sym");
            builder.OpenElement(416, "span");
            builder.AddAttribute(417, "class", "sy-name");
            builder.AddContent(418, sym.SymbolKey);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(420, "span");
            builder.AddAttribute(421, "class", "c-desc");
            builder.AddContent(422, sym.Name);
            builder.CloseElement();
            builder.OpenElement(424, "span");
            builder.AddAttribute(425, "class", "c-dig");
            builder.AddContent(426, sym.Digits);
            builder.CloseElement();
            builder.OpenElement(428, "span");
            builder.AddAttribute(429, "class", "c-sub");
            builder.OpenElement(430, "input");
            builder.AddAttribute(431, "type", "checkbox");
            builder.AddAttribute(432, "checked", sym.AutoSubscribe);
            builder.AddAttribute(433, "style", "accent-color:var(--accent)");
            builder.AddAttribute(434, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => sym.AutoSubscribe = (bool)(e.Value ?? false)));
            // The checkbox stops its click from reaching the row, so one click toggles the pick
            // once through onchange rather than twice.
            builder.AddEventStopPropagationAttribute(435, "onclick", true);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment ReviewPane => builder =>
    {
        builder.AddMarkupContent(437, "<div class=\"section-label\">Review</div>");
        // Each ReviewLine call gets a base sequence six apart; ReviewLine opens a region, so its
        // own numbering cannot clash with the literals here.
        ReviewLine(builder, 438, "Name", _name);
        ReviewLine(builder, 444, "Connector", _type?.DisplayName ?? "—");
        ReviewLine(builder, 450, "Adapter type", _type?.TypeName ?? "—");
        ReviewLine(builder, 456, "Folder", FolderName(_folderId) ?? "root");

        builder.OpenElement(462, "div");
        builder.AddAttribute(463, "class", "wz-rev-line");
        builder.AddMarkupContent(464, "<span>Colour</span>");
        builder.OpenElement(465, "b");
        builder.OpenElement(466, "span");
        builder.AddAttribute(467, "class", "cl-sw");
        builder.AddAttribute(468, "style", "color:" + AccountPalette.Css(_color));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(470, "span");
        builder.AddAttribute(471, "class", "wz-count");
        // The unset colour is described as "none (grey)"; any other value is shown as stored.
        builder.AddContent(472, AccountPalette.IsUnset(_color) ? "none (grey)" : _color);
        builder.CloseElement();
        builder.CloseElement();

        ReviewLine(builder, 474, "Symbols", SymbolSummary());
        ReviewLine(builder, 480, "Start on launch", _autoStart ? "yes" : "no");

        // The trading section shows only when TradingService exists and the connector has trading
        // capabilities, the same test SaveTrading and CanSave use.
        if (Trading != null && _type != null && TradingService.CapsFor(_type.TypeName) is { Any: true } caps)
        {
            // The SIM badge depends only on this exact type name; every other trading connector is
            // labelled LIVE.
            var sim = _type.TypeName == "TCAdapterSimulation";
            builder.AddMarkupContent(485, "<div class=\"section-label\">Trading</div>");
            builder.OpenElement(486, "div");
            builder.AddAttribute(487, "class", "pf-card");
            builder.OpenElement(488, "div");
            builder.AddAttribute(489, "class", "pf-head");
            builder.AddMarkupContent(490, "Order entry ");
            builder.OpenElement(491, "span");
            builder.AddAttribute(492, "class", "pf-badge");
            builder.AddAttribute(493, "style", "--pfb:" + (sim ? "var(--yellow)" : "var(--green)"));
            builder.AddContent(494, sim ? "SIM" : "LIVE");
            builder.CloseElement();
            builder.OpenElement(496, "span");
            builder.AddAttribute(497, "class", "pf-subtle");
            // The subtitle reports whether the connector offers closing as well as market buy and
            // sell.
            builder.AddContent(498, "— market BUY / SELL" + (caps.OpenClose ? " and close" : " not offered (orders are off for this connector)"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(501, "div");
            builder.AddAttribute(502, "class", "pf-row");
            builder.AddMarkupContent(503, "<span class=\"pf-label\">Trading enabled <span class=\"pf-hint\">— off: the Trading pages are read-only</span></span>");
            builder.OpenElement(504, "span");
            builder.AddAttribute(505, "class", "pf-ctl");
            builder.OpenElement(506, "label");
            builder.AddAttribute(507, "class", "pf-chk " + (_tradingOn ? "on" : "off"));
            builder.OpenElement(508, "input");
            builder.AddAttribute(509, "type", "checkbox");
            builder.AddAttribute(510, "checked", _tradingOn);
            builder.AddAttribute(511, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => _tradingOn = (bool)(e.Value ?? false)));
            builder.CloseElement();
            builder.AddContent(513, _tradingOn ? " enabled" : " disabled");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(515, "div");
            builder.AddAttribute(516, "class", "pf-row alt");
            builder.AddMarkupContent(517, "<span class=\"pf-label\">Max lots per order <span class=\"pf-hint\">default 0.10</span></span>");
            builder.OpenElement(518, "span");
            builder.AddAttribute(519, "class", "pf-ctl");
            builder.OpenElement(520, "input");
            builder.AddAttribute(521, "class", "pf-in num");
            builder.AddAttribute(522, "type", "number");
            builder.AddAttribute(523, "step", "0.01");
            builder.AddAttribute(524, "min", "0");
            builder.AddAttribute(525, "value", _maxLotsText);
            // The raw text is stored as typed and parsed by MaxLots on every read, so the error
            // below and CanSave update on each keystroke.
            builder.AddAttribute(526, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => _maxLotsText = e.Value?.ToString() ?? ""));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (MaxLotsProblem is { } problem)
            {
                builder.OpenElement(527, "div");
                builder.AddAttribute(528, "class", "modal-err");
                builder.AddContent(529, problem);
                builder.CloseElement();
            }
        }

        builder.OpenElement(530, "div");
        builder.AddAttribute(531, "class", "wz-rev-line");
        builder.AddMarkupContent(532, "<span>Connection check</span>");
        builder.OpenElement(533, "b");
        builder.AddContent(534, _result == null ? "not run" : _result.Success ? "passed" : "failed");
        builder.CloseElement();
        if (_result != null)
        {
            builder.OpenElement(535, "span");
            builder.AddAttribute(536, "class", _result.Success ? "wz-pill-ok" : "wz-pill-no");
            // The step number is looked up in the active list, so it reads "SEE STEP 3" in the add
            // flow and "SEE STEP 2" when editing.
            builder.AddContent(537, _result.Success ? "OK" : "SEE STEP " + (Array.IndexOf(Steps, Step.Validate) + 1));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(539, "<div class=\"wz-count\" style=\"margin-top:14px\">Saved to the local config database. "
            + "Credentials are encrypted at rest and never written to a log.</div>");
    };

    /// <summary>
    /// OpenRegion gives the row its own sequence space starting at 0, so the same method can be
    /// called many times with different base numbers.
    /// </summary>
    private static void ReviewLine(RenderTreeBuilder builder, int seq, string label, string? value)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wz-rev-line");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "b");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
