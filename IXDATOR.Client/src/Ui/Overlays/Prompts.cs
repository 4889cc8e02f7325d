using IXDATOR.Client.Commands;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Client.Ui.Overlays;

internal static class Prompts
{
  /// <summary>
  /// The Task completes only when CreateObjectPanel invokes its created callback; nothing here
  /// cancels it.
  /// </summary>
  public static Task<BaseModel.Entities.RootEntity> PickCreateObject(
    ClientState clientState, EntityDefinition entityDefinition,
    Action<BaseModel.Entities.RootEntity> initObj)
  {
    var tsc = new TaskCompletionSource<BaseModel.Entities.RootEntity>();
    clientState.Popups.Open(new CreateObjectPanel(entityDefinition, clientState, initObj, e => { tsc.SetResult(e); }));
    return tsc.Task;
  }

  /// <summary>
  /// Cancelling the palette completes the Task with null rather than cancelling it, so callers must
  /// check for null.
  /// </summary>
  public static Task<string> GiveText(ClientState clientState, string title, string initialValue = "")
  {
    var textInput = new TextInputDefinition(title, initialValue);
    clientState.CommandPalette.OpenSearchDefinition(textInput);
    return textInput.Result;
  }

  /// <summary>
  /// Both a picked search result and an object made through the "New" button arrive via onPicked; a
  /// null argument from OnCancelled cancels the Task.
  /// </summary>
  public static Task<BaseModel.Entities.RootEntity> Pick(
    ClientState clientState, EntityDefinition entityDefinition,
    Action<BaseModel.Entities.RootEntity> initNewObj)
  {
    var tsc = new TaskCompletionSource<BaseModel.Entities.RootEntity>();

    clientState.CommandPalette.OpenSearchDefinition(new ObjectSearchDefinition(
      clientState, entityDefinition, "Pick " + entityDefinition.Name,
      new ObjectSearchOptions
      {
        ShowNewObjOption = true,
        initNewObj = initNewObj,
        onPicked = obj =>
        {
          if (obj != null)
          {
            // TrySet* is used so a later callback after completion is ignored instead of throwing.
            tsc.TrySetResult(obj.Value);
          }
          else
          {
            tsc.TrySetCanceled();
          }
        }
      }));

    return tsc.Task;
  }

  /// <summary>
  /// Resolves with the chosen entry's Data. Palette cancellation reaches the Cancelled hook and
  /// cancels the Task.
  /// </summary>
  public static Task<T> PickFromList<T>(
    ClientState clientState, string title, T[] items, Func<T, string> toString,
    Func<T, string>? toIcon)
  {
    var tsc = new TaskCompletionSource<T>();

    clientState.CommandPalette.OpenSearchDefinition(
      new ListSearchDefinition<T>(
        title,
        items.Select(x => new ListSearchDefinition<T>.Entry { Text = toString(x), Icon = toIcon?.Invoke(x), Data = x })
          .ToArray(),
        entry => { tsc.TrySetResult(entry.Data); }) { Cancelled = () => { tsc.TrySetCanceled(); } });

    return tsc.Task;
  }
}

/// <summary>
/// Base contract for a command-palette mode. Results are requested with the current input, and the
/// returned Hash tells whether the result set changed.
/// </summary>
internal abstract class SearchDefinition(string title)
{
  public string Title = title;

  public virtual string InitialInput => "";
  public abstract SearchResults GetSearchResults(string input);

  public virtual void OnCancelled()
  {
  }

  public virtual void DrawCustomUi(Gui gui)
  {
  }
}

/// <summary>
/// Serves a fixed list. The Hash is a constant 100 because the entries never change, and
/// NeedsFilterAndSorting leaves matching against the input to the palette.
/// </summary>
internal class ListSearchDefinition<T> : SearchDefinition
{
  private readonly SearchResult[] _entries;

  public Action? Cancelled;

  public ListSearchDefinition(string title, Entry[] entries, Action<Entry> execute) : base(title)
  {
    // Entries without an icon fall back to Icons.Default.
    _entries = entries
      .Select(x =>
        new SearchResult
        {
          Execute = () => { execute(x); }, Text = x.Text, Icon = x.Icon ?? Icons.Default
        })
      .ToArray();
  }

  public override SearchResults GetSearchResults(string input)
  {
    return new SearchResults { NeedsFilterAndSorting = true, Results = _entries, Hash = 100 };
  }

  public override void OnCancelled()
  {
    Cancelled?.Invoke();
  }

  public struct Entry
  {
    public string Text;
    public string Icon;
    public T Data;
  }
}

internal class TextInputDefinition : SearchDefinition
{
  private SearchResult[] _cached;
  private string _cachedFor;
  private readonly TaskCompletionSource<string> _result;

  public TextInputDefinition(string title, string initialValue) : base(title)
  {
    // The override is getter-only, so the constructor is the only place the initial text can be
    // set.
    InitialInput = initialValue;
    _result = new TaskCompletionSource<string>();
    _cachedFor = "";
    _cached = [];
  }

  public Task<string> Result => _result.Task;

  public override string InitialInput { get; }

  public override SearchResults GetSearchResults(string input)
  {
    // The result is rebuilt when the input changes. Empty input yields no result, so empty text
    // cannot be submitted, and because the cache then stays empty this branch runs on every call.
    if (input != _cachedFor || _cached.Length == 0)
    {
      _cachedFor = input;
      if (input == "")
      {
        _cached = [];
      }
      else
      {
        _cached =
        [
          new SearchResult { Execute = () => { _result.TrySetResult(input); }, Text = input, Icon = Icons.Edit }
        ];
      }
    }

    return new SearchResults
      { NeedsFilterAndSorting = false, Results = _cached, Hash = input.GetHashCode() };
  }

  public override void OnCancelled()
  {
    // Cancel resolves with null instead of cancelling; TrySetResult leaves an already submitted
    // value untouched.
    _result.TrySetResult(null!);
  }
}

/// <summary>
/// Searches objects of one entity type on the server. Because the query is asynchronous, the
/// palette gets Loading until a later call finds the request done.
/// </summary>
internal class ObjectSearchDefinition : SearchDefinition
{
  private SearchResults? cachedResults;
  private readonly ClientState clientState;
  private string? cachedInput;
  private EntityDefinition entityDefinition;
  private readonly ObjectSearchOptions options;

  private string? pendingRequestInput;

  private Task<Guid[]>? pendingRequest;

  // "New" hands the pick to the create popup, so the palette closing after it cancels nothing.
  private bool pickHandedToNew;

  public ObjectSearchDefinition(
    ClientState clientState, EntityDefinition entityDefinition, string title,
    ObjectSearchOptions options = default) : base(title)
  {
    this.clientState = clientState;
    this.entityDefinition = entityDefinition;
    this.options = options;
  }

  public override void OnCancelled()
  {
    // A real cancel reports null to onPicked, which Pick turns into a cancelled Task.
    if (!pickHandedToNew)
      options.onPicked?.Invoke(null);
  }

  public override void DrawCustomUi(Gui gui)
  {
    if (gui.Button("Open as Table"))
    {
      // Builds a query over the whole entity type with no operations and opens it as a table tab,
      // then closes the palette.
      var q = new IxdatorQueryModel(new TypeRoot(clientState.BaseSession.ModelCollection
        .GetById<EntityDefinition>(entityDefinition.Id).Id), new List<QueryOp>());

      var tableQuery =
        IxdatorTableQuery.FromModel(clientState.BaseSession, q);

      clientState.Workspace.Focused.OpenPanelInNewTab(new TablePanel(clientState, clientState.BaseSession, tableQuery));
      clientState.CommandPalette.Close();
    }

    if (options.ShowNewObjOption)
    {
      if (gui.Button("New"))
      {
        // Set before Close so that any cancel raised by closing the palette skips onPicked(null).
        pickHandedToNew = true;
        clientState.Popups.Open(new CreateObjectPanel(entityDefinition, clientState,
          options.initNewObj ?? (_ => { }),
          e =>
          {
            if (options.onPicked != null)
            {
              options.onPicked(e);
            }
            else
            {
              clientState.Workspace.Open(e);
            }
          }));
        clientState.CommandPalette.Close();
      }
    }
  }

  /// <summary>
  /// Works as a small state machine keyed on input. Suppose "ab" is typed. The first call starts a
  /// request and returns Loading. A later call with "ab" after success caches and returns the
  /// results, and every call after that returns the cache. If the input changes to "abc" before the
  /// request ends, a new request replaces the pending one.
  /// </summary>
  public override SearchResults GetSearchResults(string input)
  {
    if (cachedInput == input)
    {
      //We already have a cached result
      return cachedResults!;
    }

    if (pendingRequestInput != input)
    {
      //We do not have a pending result for this input
      pendingRequestInput = input;
      pendingRequest = clientState.ServerProcedures.SearchQuery(new SearchQuery
      {
        TypId = entityDefinition.Id, SearchCriterion = new FullTextCriterion { Value = input }
      });
    }
    else
    {
      //The most recent query has finished, lets use it
      if (pendingRequest?.IsCompletedSuccessfully ?? false)
      {
        // A random Hash marks each fetched set as new to the palette, even for text it has seen
        // before.
        cachedInput = pendingRequestInput;
        cachedResults = new SearchResults
        {
          Results = pendingRequest.Result
            .Select(x => clientState.BaseSession.GetObjFromGuid<BaseModel.Entities.RootEntity>(x).OrThrow()).Select(x =>
              new SearchResult
              {
                Text = x.DisplayName, Icon = Icons.Default, Execute = () =>
                {
                  if (options.onPicked != null)
                  {
                    options.onPicked(x);
                  }
                  else
                  {
                    clientState.Workspace.Open(x);
                  }
                }
              }).
            ToArray(),
          NeedsFilterAndSorting = false,
          Hash = Random.Shared.Next()
        };
        return cachedResults;
      }
    }

    // Loading is returned while the request runs, and also for the same input if that request did
    // not complete successfully.
    return SearchResults.Loading;
  }
}

internal class RootSearchDefinition : SearchDefinition
{
  private readonly ClientState _clientState;
  private SearchResult[] _results;

  public RootSearchDefinition(ClientState clientState) : base("Command Palette")
  {
    _clientState = clientState;
    // Commands and their primary shortcuts are read once, when this definition is built.
    _results = Command.Commands.Select(x => new SearchResult
      {
        Text = x.Id.ToString(),
        Execute = () => x.Execute(clientState),
        Icon = x.Icon,
        Shortcut = clientState.Shortcuts.Primary(x)
      })
      .ToArray();
  }

  public override SearchResults GetSearchResults(string input)
  {
    // URI input replaces the command list with one unfiltered entry; the Hash changes with the
    // text.
    if (input.StartsWith("ixdator://"))
    {
      return new SearchResults
      {
        Hash = input.GetHashCode(),
        NeedsFilterAndSorting = false,
        Results =
        [
          new SearchResult
          {
            Text = input,
            Icon = Icons.Open,
            Execute = () =>
            {
              // An unparseable URI produces an error notification and opens nothing.
              var panel = PanelUri.PanelFromUri(input, _clientState);
              if (panel == null)
              {
                _clientState.Notifications.Add(
                  Notification.Create(title: "Invalid URI", description: input, icon: Icons.Error));
                return;
              }

              _clientState.Workspace.Focused.OpenPanelInNewTab(panel);
            }
          }
        ]
      };
    }

    // A constant Hash, because the command list never changes after construction.
    return new SearchResults { NeedsFilterAndSorting = true, Results = _results, Hash = 0 };
  }
}
