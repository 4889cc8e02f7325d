/*
 * Saves and restores the workspace split layout and the sidebar order in a JSON file, named by a
 * relative path and so resolved against the working directory. Save walks the live split tree and
 * sidebar into the Serialized classes and writes them; Read parses the file back, and
 * RestoreSplitItem and RestoreSidebar rebuild live objects from the result. Each
 * SerializedSplitItem is meant to carry either Tabs or Split, mirroring SplitItem. Read and write
 * failures become notifications and console output instead of exceptions.
 */
using IXDATOR.BaseModel.Ui.Controls;
using IXDATOR.Client.App;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Client.Ui.Shared;
using RalnoNia;
using System.Linq;
using System.Text.Json;

namespace IXDATOR.Client.Ui.Chrome
{
	internal class SerializedSplitItem
	{
		public SerializedTabs? Tabs;
		public SerializedSplit? Split;
	}

	internal class SerializedSplit
	{
		public SerializedSplitItem? First;
		public SerializedSplitItem? Second;
		public float Ratio;
		/// <summary>
		/// True when the split runs along Axis.X, the axis used for left and right drops;
		/// RestoreSplitItem maps it back the same way.
		/// </summary>
		public bool Vertical;
	}

	internal class SerializedTabs
	{
		public string[] OpenTabsInOrder = [];
		public int ActiveTab;
	}

	internal class SerializedUiState
	{
		public SerializedSplitItem? Root;
		public SerializedSidebar? Sidebar;
	}

	internal class SerializedSidebar
	{
		public string[] PanelUrisInOrder = [];
		public string? ActivePanelUri;
	}

	internal static class UiStateFile
	{
		private const string FileName = "uiState.json";

		public static SerializedUiState? Read(ClientState clientState)
		{
			// A missing file gives null, the same result as an unreadable one.
			if (!File.Exists(FileName))
			{
				return null;
			}

			try
			{
				// Malformed JSON lands in the catch below, which reports it and returns null.
				return JsonSerializer.Deserialize(File.ReadAllText(FileName), ClientJsonContext.Default.SerializedUiState);
			}
			catch (Exception ex)
			{
				clientState.Notifications.Add(Notification.CreateFromException("Failed to restore uiState.json", ex));
				Console.WriteLine(ex);
				return null;
			}
		}

		public static void Save(ClientState clientState)
		{
			var splitItemState = new SerializedUiState
			{
				Root = CaptureSplitItem(clientState.Workspace.Root),
				Sidebar = CaptureSidebar(clientState.Sidebar),
			};

			var openingsText = JsonSerializer.Serialize(splitItemState, ClientJsonContext.Default.SerializedUiState);

			try
			{
				File.WriteAllText(FileName, openingsText);
			}
			catch (Exception ex)
			{
				clientState.Notifications.Add(Notification.CreateFromException("Failed to write uiState.json file", ex));
				Console.WriteLine(ex);
			}
		}

		private static SerializedSplitItem CaptureSplitItem(SplitItem splitItem)
		{
			if (splitItem.TabPanel != null)
			{
				return new SerializedSplitItem { Tabs = splitItem.TabPanel.CaptureState() };
			}

			// Make sure it's up to date in case it's just been resized and there was no recent draw
			splitItem.Split!.SavedRatio = splitItem.Split.SplitState.Ratio;

			// Syncing SavedRatio here also stops Workspace.PollChanges from reporting this ratio
			// as a fresh resize on later polls.
			return new SerializedSplitItem
			{
				Split = new SerializedSplit
				{
					First = CaptureSplitItem(splitItem.Split.First),
					Second = CaptureSplitItem(splitItem.Split.Second),
					Ratio = splitItem.Split.SplitState.Ratio,
					Vertical = splitItem.Split.Axis == Axis.X,
				},
			};
		}

		/// <summary>
		/// Tabs wins if both are set. A split missing either child collapses to one panel showing a
		/// new-tab page, and whatever the other child held is dropped.
		/// </summary>
		public static SplitItem RestoreSplitItem(SerializedSplitItem state, ClientState clientState)
		{
			var tabs = state.Tabs;
			if (tabs != null)
			{
				return SplitItem.ForTabPanel(new TabPanel(clientState, tabs));
			}

			var split = state.Split!;
			if (split.First == null || split.Second == null)
			{
				return SplitItem.ForTabPanel(new TabPanel(clientState, [new NewTabPanel()]));
			}

			// Sanitize ratio range in case someone edits the file manually
			var ratio = split.Ratio > 0 && split.Ratio < 1 ? split.Ratio : 0.5f;

			// All three ratio fields start equal, so PollChanges sees no resize until the user
			// drags the handle; for example, a saved ratio of 1.3 or 0 restores as 0.5. ForSplit
			// links the restored children back to this item.
			return SplitItem.ForSplit(new Split
			{
				First = RestoreSplitItem(split.First, clientState),
				Second = RestoreSplitItem(split.Second, clientState),

				Axis = split.Vertical ? Axis.X : Axis.Y,
				SplitState = new ResizableSplitState(ratio, true),
				SavedRatio = ratio,
				PreviousRatio = ratio,
			});
		}

		/// <summary>
		/// Panels are stored by URI so they can be matched against the rebuilt sidebar entries on
		/// restore.
		/// </summary>
		private static SerializedSidebar CaptureSidebar(Sidebar sidebar)
		{
			return new SerializedSidebar
			{
				PanelUrisInOrder = sidebar.Entries.Select(x => PanelUri.UriFromPanel(x.Panel)).ToArray(),
				ActivePanelUri = sidebar.Active == null ? null : PanelUri.UriFromPanel(sidebar.Active),
			};
		}

		/// <summary>
		/// Example: saved order [b, a] with current entries [a, b, c] gives [b, a, c].
		/// </summary>
		public static void RestoreSidebar(Sidebar sidebar, SerializedSidebar state)
		{
			List<SidePanelEntry> ordered = new(sidebar.Entries.Count);
			foreach (var uri in state.PanelUrisInOrder)
			{
				// URIs compare case-insensitively. Entries already placed are skipped, so a URI
				// saved twice can't list one entry twice, and URIs that match no entry are
				// dropped.
				var match = sidebar.Entries.FirstOrDefault(x => !ordered.Contains(x) && string.Equals(PanelUri.UriFromPanel(x.Panel), uri, StringComparison.OrdinalIgnoreCase));
				if (match != null)
				{
					ordered.Add(match);
				}
			}

			// Entries the saved state doesn't mention keep their relative order and follow the
			// saved ones.
			foreach (var entry in sidebar.Entries)
			{
				if (!ordered.Contains(entry))
				{
					ordered.Add(entry);
				}
			}

			sidebar.Entries = ordered;
			// The active panel becomes null when the saved URI matches no entry.
			sidebar.Active = state.ActivePanelUri == null
				? null
				: sidebar.Entries.FirstOrDefault(x => string.Equals(PanelUri.UriFromPanel(x.Panel), state.ActivePanelUri, StringComparison.OrdinalIgnoreCase))?.Panel;
		}
	}
}
