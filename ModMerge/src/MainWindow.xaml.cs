/*
 * Lets the user choose the TQ, IT and mod folders, lists the mods found in the mod folder, and
 * merges the selected mods into a new folder under the mod folder. Setting a path on _pathInfo
 * triggers a handler that saves the TQ or IT path, refreshes the status images and rescans the
 * mods; the rescan rebuilds the map, database and asset lists and resets the check counters that
 * enable the compile buttons. Compile copies the one chosen map and merges every checked database
 * into a single .arz. Each record is first reduced to its difference from the IT or TQ base
 * record, combined in list order, then filled back out from the base. Asset archives found in only
 * one mod are copied as they are; shared ones are extracted into a temp folder and repacked with
 * the game's archive tool. Settings, created folders and output files all get an access rule for
 * the current user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ModMerge.ListBoxItems;
using ModMerge.Utils;
using TQ.ArcLib;
using TQ.ArzLib;
using TQ.ArzUtils;

using MessageBox = System.Windows.MessageBox;

namespace ModMerge
{
	public partial class MainWindow
	{
		/// <summary>
		/// Holds the status bitmaps; every lookup is cast to System.Drawing.Bitmap and converted
		/// with ToBitmapSource before a WPF Image can show it.
		/// </summary>
		readonly ResourceManager _imageResourceManager = new ResourceManager("ModMerge.ImageResources", System.Reflection.Assembly.GetEntryAssembly());
		readonly FileSystemAccessRule _accessRule;
		readonly DirectorySecurity _dSecurity;
		readonly FileSecurity _fSecurity;

		/// <summary>
		/// Its TQDirSet, ITDirSet and ModDirSet events drive every refresh of the window, through
		/// the handlers attached in the constructor.
		/// </summary>
		readonly FrontendState.PathInfo _pathInfo;
		/// <summary>
		/// Number of checked database check boxes, kept by their Checked and Unchecked handlers;
		/// compiling needs at least one.
		/// </summary>
		int _dbCounter;
		/// <summary>
		/// Number of checked map radio buttons; compiling needs exactly one, so zero or more than
		/// one disables both compile buttons.
		/// </summary>
		int _mapCounter;

		/// <summary>
		/// Mods found in the current mod folder; only subfolders that have a database are listed.
		/// </summary>
		FrontendState.ModInfo[] _modInfo;

		/// <summary>
		/// Set by UpdateDestinationState and read by UpdateCompileState, so the text handler must
		/// call them in that order.
		/// </summary>
		bool _validDest;

		#region Constructor

		public MainWindow()
		{
			InitializeComponent();

			// The access rule grants full control to the current user only, resolved by SID, so
			// that no other user can change the settings that pick the archive tool. Every created
			// settings file, folder and output file gets this rule.
			var accountName = WindowsIdentity.GetCurrent().User.Translate(typeof (NTAccount)).ToString();
			_accessRule = new FileSystemAccessRule(accountName, FileSystemRights.FullControl, AccessControlType.Allow);
			_dSecurity = new DirectorySecurity();
			_dSecurity.AddAccessRule(_accessRule);
			_fSecurity = new FileSecurity();
			_fSecurity.AddAccessRule(_accessRule);

			// Any exception that reaches the dispatcher is shown with its culture, source, target
			// and stack in a modal dialog, and the process then exits with code -1 whichever
			// button is pressed.
			Application.Current.DispatcherUnhandledException += (sender, e) =>
			                                                    {
				                                                    var details = "Sender:" + sender
				                                                                  + "\nCulture:" + e.Dispatcher.Thread.CurrentCulture.Name
				                                                                  + "\nUICulture:" + e.Dispatcher.Thread.CurrentUICulture.Name
				                                                                  + "\nError:" + e.Exception.Message
				                                                                  + "\nSource:" + e.Exception.Source
				                                                                  + "\nTarget:" + e.Exception.TargetSite.Name
				                                                                  + "\nStack:" + e.Exception.StackTrace;
				                                                    new Dialogs.MultiDialog("Error!",
				                                                                            new StackPanel
				                                                                            {
					                                                                            Orientation = Orientation.Vertical,
					                                                                            Children = { new TextBox{ Text = details } }
				                                                                            },
				                                                                            new object[]{"Exit"}).ShowDialog();
				                                                    Environment.Exit(-1);
			                                                    };

			// The handlers are attached before the saved paths are assigned below, so any event
			// those assignments raise already reaches a wired-up window.
			_pathInfo = new FrontendState.PathInfo();
			_pathInfo.TQDirSet += RefreshTQDirState;
			_pathInfo.ITDirSet += RefreshITDirState;
			_pathInfo.ModDirSet += RefreshModDirState;

			// Each selection change or move re-evaluates which move buttons may be used, which
			// keeps MoveModListBoxItem from being called at an end of the list.
			databaseListBox.SelectionChanged += (sender, e) => UpdateMoveButtons(databaseListBox, databaseUpButton, databaseDownButton);
			assetListBox.SelectionChanged += (sender, e) => UpdateMoveButtons(assetListBox, assetUpButton, assetDownButton);
			databaseUpButton.Click += (sender, e) =>
			                          {
				                          MoveModListBoxItem(databaseListBox, -1);
				                          UpdateMoveButtons(databaseListBox, databaseUpButton, databaseDownButton);
			                          };
			databaseDownButton.Click += (sender, e) =>
			                            {
				                            MoveModListBoxItem(databaseListBox, +1);
				                            UpdateMoveButtons(databaseListBox, databaseUpButton, databaseDownButton);
			                            };
			assetUpButton.Click += (sender, e) =>
			                       {
				                       MoveModListBoxItem(assetListBox, -1);
				                       UpdateMoveButtons(assetListBox, assetUpButton, assetDownButton);
			                       };
			assetDownButton.Click += (sender, e) =>
			                         {
				                         MoveModListBoxItem(assetListBox, +1);
				                         UpdateMoveButtons(assetListBox, assetUpButton, assetDownButton);
			                         };
			destinationTextBox.TextChanged += (sender, e) =>
			                                  {
				                                  UpdateDestinationState();
				                                  UpdateCompileState();
			                                  };

			// A missing settings file reads as null, which leaves that folder unset.
			string tqDir = LoadStringSetting("TQDIR");
			string itDir = LoadStringSetting("ITDIR");
			_pathInfo.TQDir = tqDir == null ? null : new DirectoryInfo(tqDir);
			_pathInfo.ITDir = itDir == null ? null : new DirectoryInfo(itDir);

			// Runs before ScanModDir so that the localized resources are in place before any
			// refresh looks them up.
			Localize();

			// The mod folder is not saved as a setting; it is found again on every start.
			ScanModDir();
			UpdateDestinationState();
			UpdateCompileState();
		}

		#endregion

		#region Paths

		#region Methods

		/// <summary>
		/// Writes the value to LocalApplicationData\ModMerge\Settings\&lt;key&gt;, creating the
		/// folder with the owner-only rule when it is missing. A null value still writes an empty
		/// file, sets its access rule and then deletes it, so a null clears the setting and
		/// LoadStringSetting returns null for that key afterwards.
		/// </summary>
		private void SaveStringSetting(string key, string value)
		{
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			                        @"ModMerge\Settings\",
			                        key);
			var dir = Path.GetDirectoryName(path);
			if(dir != null)
				if(!Directory.Exists(dir))
					Directory.CreateDirectory(dir, _dSecurity);

			File.WriteAllText(path, value ?? "");
			File.SetAccessControl(path, _fSecurity);
			if(value == null)
				File.Delete(path);
		}

		/// <summary>
		/// Returns null when the setting file is absent, which callers take to mean no folder is
		/// set; an existing empty file gives an empty string.
		/// </summary>
		private static string LoadStringSetting(string key)
		{
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			                        @"ModMerge\Settings\",
			                        key);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		/// <summary>
		/// With no mod folder the list is empty rather than null, so RefreshModLists can always
		/// filter it.
		/// </summary>
		private void UpdateMods()
		{
			if(_pathInfo.ModDir == null)
				_modInfo = new FrontendState.ModInfo[0];
			else
				_modInfo = _pathInfo.ModDir.EnumerateDirectories().Where(x => DirectoryChecker.HasDatabase(x.FullName))
				                    .Select(x => new FrontendState.ModInfo
				                                 {
							                         Name = x.Name,
							                         Path = x,
							                         Map = DirectoryChecker.GetMap(x.FullName),
							                         Database = DirectoryChecker.GetDatabase(x.FullName),
							                         Assets = DirectoryChecker.GetAssets(x.FullName)
				                                 }).ToArray();

			RefreshModLists();
		}

		/// <summary>
		/// Up is allowed for any selection except the first and down for any except the last; with
		/// three items, index 0 enables only down, index 2 only up, and index 1 both.
		/// </summary>
		private static void UpdateMoveButtons(Selector listBox, UIElement upButton, UIElement downButton)
		{
			if(listBox.SelectedIndex == -1)
			{
				upButton.IsEnabled = false;
				downButton.IsEnabled = false;
			}
			else
			{
				upButton.IsEnabled = listBox.SelectedIndex > 0;
				downButton.IsEnabled = listBox.SelectedIndex < listBox.Items.Count - 1;
			}
		}

		/// <summary>
		/// Builds a new list with the selected item moved by one place and assigns it as the new
		/// ItemsSource. It expects a selection and a target index inside the list, which the button
		/// state from UpdateMoveButtons keeps; the order of the database and asset lists decides
		/// the order in which Compile processes the mods.
		/// </summary>
		private static void MoveModListBoxItem(Selector listBox, int move)
		{
			int index = listBox.SelectedIndex + move;
			var list = listBox.ItemsSource.OfType<ModListBoxItem>().ToList();
			ModListBoxItem item = list[listBox.SelectedIndex];
			list.Remove(item);
			list.Insert(index, item);
			listBox.ItemsSource = list;
		}

		/// <summary>
		/// Both compile buttons need exactly one map, at least one database, a valid destination
		/// name and a TQ folder; the IT folder is optional.
		/// </summary>
		private void UpdateCompileState()
		{
			var enabled = _mapCounter == 1
			              && _dbCounter > 0
			              && _validDest
			              && _pathInfo.TQDir != null;
			compileButton.IsEnabled = enabled;
			advancedCompileButton.IsEnabled = enabled;
		}

		private void UpdateDestinationState()
		{
			// The destination is a folder made under the mod folder, so its trimmed name must be a
			// valid folder name.
			var name = destinationTextBox.Text.Trim();
			_validDest = name != "" && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
			// A green or red status image next to the destination box shows whether the name is
			// usable.
			destStatusImage.Source = ((System.Drawing.Bitmap) _imageResourceManager.GetObject(_validDest ? "yesImage" : "noImage")).ToBitmapSource();
		}

		/// <summary>
		/// The counters go back to zero because the items are rebuilt; the new items raise Checked
		/// and Unchecked events that count up from there.
		/// </summary>
		private void RefreshModLists()
		{
			_mapCounter = 0;
			_dbCounter = 0;
			UpdateCompileState();
			// Maps are offered as radio buttons, so that exactly one map can feed the output.
			mapListBox.ItemsSource = _modInfo.Where(x => DirectoryChecker.HasMap(x.Path.FullName))
			                              .Select(x =>
			                                      {
				                                      var result = new MapListBoxItem(x);
				                                      result.Radio.Checked += (sender, e) =>
				                                                              {
					                                                              _mapCounter++;
					                                                              UpdateCompileState();
				                                                              };
				                                      result.Radio.Unchecked += (sender, e) =>
				                                                                {
					                                                                _mapCounter--;
					                                                                UpdateCompileState();
				                                                                };
				                                      return result;
			                                      }).ToArray();
			databaseListBox.ItemsSource = _modInfo.Where(x => DirectoryChecker.HasDatabase(x.Path.FullName))
			                                    .Select(x =>
			                                            {
				                                            var result = new ModListBoxItem(x);
				                                            result.Check.Checked += (sender, e) =>
				                                                                    {
					                                                                    _dbCounter++;
					                                                                    UpdateCompileState();
				                                                                    };
				                                            result.Check.Unchecked += (sender, e) =>
				                                                                      {
					                                                                      _dbCounter--;
					                                                                      UpdateCompileState();
				                                                                      };
				                                            return result;
			                                            }).ToArray();
			// Asset items have no counter handlers, since assets do not affect whether a compile
			// is allowed.
			assetListBox.ItemsSource = _modInfo.Where(x => DirectoryChecker.HasAssets(x.Path.FullName))
			                                  .Select(x => new ModListBoxItem(x))
			                                  .ToArray();

			UpdateMoveButtons(databaseListBox, databaseUpButton, databaseDownButton);
			UpdateMoveButtons(assetListBox, assetUpButton, assetDownButton);
		}

		private void RefreshDirectoryStatusImages()
		{
			UpdateDirectoryStatusImage(tqDirectoryStatusImage, _pathInfo.TQDir);
			// A mod folder whose full path contains "immortal" in any letter case is taken to hold
			// IT mods; this decides how the IT status image reads.
			var isImmortalThrone = false;
			if(_pathInfo.ModDir != null)
				isImmortalThrone = _pathInfo.ModDir.FullName.ToLowerInvariant().Contains("immortal");
			UpdateITDirectoryStatusImage(itDirectoryStatusImage, _pathInfo.ITDir, isImmortalThrone);
			UpdateDirectoryStatusImage(modDirectoryStatusImage, _pathInfo.ModDir);
		}

		/// <summary>
		/// A missing IT folder shows a warning for IT mods and a red mark otherwise; a set IT
		/// folder shows a green mark for IT mods and a warning otherwise.
		/// </summary>
		private void UpdateITDirectoryStatusImage(Image directoryStatusImage, DirectoryInfo directoryInfo, bool itMods)
		{
			if(directoryInfo == null)
				directoryStatusImage.Source = itMods ? ((System.Drawing.Bitmap) _imageResourceManager.GetObject("warningImage")).ToBitmapSource() : ((System.Drawing.Bitmap) _imageResourceManager.GetObject("noImage")).ToBitmapSource();
			else
				directoryStatusImage.Source = itMods ? ((System.Drawing.Bitmap) _imageResourceManager.GetObject("yesImage")).ToBitmapSource() : ((System.Drawing.Bitmap) _imageResourceManager.GetObject("warningImage")).ToBitmapSource();
		}
		private void UpdateDirectoryStatusImage(Image directoryStatusImage, DirectoryInfo directoryInfo)
		{
			directoryStatusImage.Source = directoryInfo == null
				                              ? ((System.Drawing.Bitmap) _imageResourceManager.GetObject("noImage")).ToBitmapSource()
				                              : ((System.Drawing.Bitmap) _imageResourceManager.GetObject("yesImage")).ToBitmapSource();
		}

		#endregion

		#region Events

		/// <summary>
		/// Saves the new TQ path (or deletes the setting when cleared) before refreshing, so the
		/// choice persists across restarts.
		/// </summary>
		private void RefreshTQDirState()
		{
			SaveStringSetting("TQDIR", _pathInfo.TQDir == null ? null : _pathInfo.TQDir.FullName);
			RefreshDirectoryStatusImages();
			UpdateMods();
		}

		private void RefreshITDirState()
		{
			SaveStringSetting("ITDIR", _pathInfo.ITDir == null ? null : _pathInfo.ITDir.FullName);
			RefreshDirectoryStatusImages();
			UpdateMods();
		}

		/// <summary>
		/// Unlike the other two paths, a mod folder change is not saved.
		/// </summary>
		private void RefreshModDirState()
		{
			RefreshDirectoryStatusImages();
			UpdateMods();
		}
		#endregion

		#endregion

		#region Compile

		#region Methods

		private void CompileButtonClick(object sender, RoutedEventArgs e)
		{
			Compile();
		}

		/// <summary>
		/// Runs on the UI thread from start to end, so the window does not respond until the merge,
		/// copies and archive tool runs are done. With advanced set, extra non-modal dialogs name
		/// each record whose combine step reports false and each archive that gets rebuilt.
		/// </summary>
		private void Compile(bool advanced = false)
		{
			// Warns when the IT folder setting does not match the kind of mod folder: an IT folder
			// with a non-"immortal" mod folder, or no IT folder with an "immortal" one.
			if((_pathInfo.ITDir != null) ^ _pathInfo.ModDir.FullName.ToLowerInvariant().Contains("immortal"))
			{
				var textBlock = FindResource(_pathInfo.ITDir == null ? "noItWarningTextBlock" : "itWarningTextBlock");
				var dialog = new Dialogs.MultiDialog((string)FindResource("warningString"),
				                                     textBlock,
				                                     new[]
				                                     {
					                                     FindResource("yesString"),
					                                     FindResource("noString")
				                                     });
				dialog.ShowDialog();
				// Only button 0 (yes) continues; a closed dialog gives null, which is treated as 1
				// (no).
				if((dialog.Result ?? 1) == 1)
					return;
			}

			// The trimmed text is written back to the box, so the folder name and the database
			// file name use the same trimmed value.
			destinationTextBox.Text = destinationTextBox.Text.Trim();
			if(destinationTextBox.Text == "")
				return;
			var destination = new DirectoryInfo(Path.Combine(_pathInfo.ModDir.FullName, destinationTextBox.Text));
			// An existing destination is fully removed only after the user confirms, so the output
			// never mixes with old files.
			if(destination.Exists)
			{
				var dialog = new Dialogs.MultiDialog(null,
				                                     FindResource("destinationOverwriteTextBlock"),
				                                     new[]
				                                     {
					                                     FindResource("yesString"),
					                                     FindResource("noString")
				                                     }) {Owner = this};
				dialog.ShowDialog();
				if((dialog.Result ?? 1) != 0)
					return;
				foreach(FileInfo fileInfo in destination.EnumerateFiles("*", SearchOption.AllDirectories))
					fileInfo.Delete();
				destination.Delete(true);
			}
			destination.Create(_dSecurity);

			var outInfo = new FrontendState.ModInfo
			              {
				              Name = destinationTextBox.Text,
				              Path = destination
			              };
			// Only the first checked map is used; UpdateCompileState allows compiling only when
			// exactly one is checked.
			MapListBoxItem src = mapListBox.Items.OfType<MapListBoxItem>().FirstOrDefault(x => x.Radio.IsChecked == true);
			if(src != null)
			{
				// Removes the mod's own folder path from the map path so the map keeps its place
				// inside the new folder; with the mod at C:\m\A and the map at
				// C:\m\A\Levels\x.map, the result is <destination>\Levels\x.map.
				string relative = src.Mod.Map.FullName.Replace(src.Mod.Path.FullName, "");
				if(relative.StartsWith(@"\", StringComparison.Ordinal))
					relative = relative.Remove(0, 1);
				relative = Path.Combine(outInfo.Path.FullName, relative);
				outInfo.Map = new FileInfo(relative);
				outInfo.Map.Directory.Create(_dSecurity);
				src.Mod.Map.CopyTo(relative);
				File.SetAccessControl(relative, _fSecurity);
			}
			// The merged database is always written as database\<destination name>.arz inside the
			// destination folder.
			outInfo.Database = new FileInfo(Path.Combine(outInfo.Path.FullName, @"database\" + outInfo.Name + ".arz"));
			if(!outInfo.Database.Directory.Exists)
				outInfo.Database.Directory.Create(_dSecurity);

			var dbSources = databaseListBox.Items.OfType<ModListBoxItem>().Where(x => x.Check.IsChecked == true).Select(x => x.Mod).ToArray();
			// Without an IT folder, the reader is null and the IT dictionary is empty, so lookups
			// fall through to the TQ database and the null reader is never used.
			var itReader = _pathInfo.ITDir == null ? null : new ArzReader(File.ReadAllBytes(Path.Combine(_pathInfo.ITDir.FullName, @"Database\database.arz")));
			var itDbStrings = _pathInfo.ITDir == null ? new string[0] : itReader.GetStrings().ToArray();
			var itDb = _pathInfo.ITDir == null ? new Dictionary<string, RecordInfo>() : itReader.GetRecordInfo().ToDictionary(x => itDbStrings[x.IdIndex]);
			var tqReader = new ArzReader(File.ReadAllBytes(Path.Combine(_pathInfo.TQDir.FullName, @"Database\database.arz")));
			var tqDbStrings = tqReader.GetStrings().ToArray();
			// Records are keyed by their id string, which is found by looking up each record's
			// IdIndex in that database's string table.
			Dictionary<string, RecordInfo> tqDb = tqReader.GetRecordInfo().ToDictionary(x => tqDbStrings[x.IdIndex]);
			var dbRecords = new Dictionary<string, Record>();
			foreach(FrontendState.ModInfo mod in dbSources)
			{
				var reader = new ArzReader(File.ReadAllBytes(mod.Database.FullName));
				var modDbStrings = reader.GetStrings().ToArray();
				foreach(Record tempRecord in reader.GetRecordInfo().Select(x => reader.GetRecord(x, modDbStrings)))
				{
					RecordInfo info;
					Record baseRecord = null;
					// A record present in both base databases is taken from IT first.
					if(itDb.TryGetValue(tempRecord.Id, out info))
						baseRecord = itReader.GetRecord(info, itDbStrings);
					else if(tqDb.TryGetValue(tempRecord.Id, out info))
						baseRecord = tqReader.GetRecord(info, tqDbStrings);
					// Reduces the mod's record to what it changes relative to the base record, so
					// two mods touching different fields of one record can be combined.
					Record localRecord = tempRecord.Diff(baseRecord);
					Record recordBuffer;
					// A record id already seen from an earlier mod in the list is combined with
					// this mod's changes; an id not seen yet is stored as it is.
					dbRecords.TryGetValue(localRecord.Id, out recordBuffer);
					if(recordBuffer != null)
					{
						bool result;
						recordBuffer = recordBuffer.Combine(localRecord, out result);
						if(!result & advanced)
							new Dialogs.MultiDialog(null,
							                        tempRecord.Id + " from " + mod.Name,
							                        new object[]
							                        {
								                        "Close"
							                        }).Show();
					}
					else
						recordBuffer = localRecord;
					dbRecords[recordBuffer.Id] = recordBuffer;
				}
			}
			// Each merged difference is combined with its base record again, so the written
			// database holds full records, while records the base game lacks are written as
			// merged.
			var record = new Record[dbRecords.Count];
			var recordCounter = 0;
			foreach(Record sourceRecord in dbRecords.Values)
			{
				RecordInfo info;
				Record baseRecord = null;
				if(itDb.TryGetValue(sourceRecord.Id, out info))
					baseRecord = itReader.GetRecord(info, itDbStrings);
				else if(tqDb.TryGetValue(sourceRecord.Id, out info))
					baseRecord = tqReader.GetRecord(info, tqDbStrings);
				Record fullRecord = baseRecord == null ? sourceRecord : sourceRecord.Combine(baseRecord);
				record[recordCounter++] = fullRecord;
			}
			// Fields left null are cleared and the records are sorted by id before writing.
			record = record.Select(x => x.ClearNullFields()).OrderBy(x => x.Id).ToArray();
			FileStream stream = outInfo.Database.Create();
			ArzWriter.WriteARZ(stream, record, "Made with Dalraren's ModMerge.");
			stream.Flush();
			stream.Close();
			File.SetAccessControl(outInfo.Database.FullName, _fSecurity);

			outInfo.Assets = new Dictionary<string, FileInfo>();
			var extractorBuffer = new Dictionary<string, DirectoryInfo>();
			var extractedFiles = new Dictionary<string, HashSet<string>>();
			// The temp folder is emptied and removed first, so nothing left from an earlier run
			// can end up in a rebuilt archive.
			string tempAssetsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			                                    @"ModMerge\Temp\");
			if(Directory.Exists(tempAssetsDir))
			{
				foreach(string file in Directory.EnumerateFiles(tempAssetsDir, "*", SearchOption.AllDirectories))
					File.Delete(file);
				Directory.Delete(tempAssetsDir, true);
			}
			var assetSources = assetListBox.Items.OfType<ModListBoxItem>().Where(x => x.Check.IsChecked == true).Select(x => x.Mod).ToArray();
			// Archives are grouped by their Assets key across all checked asset mods, taken in the
			// order of the asset list.
			foreach(var arc in assetSources.SelectMany(mod => mod.Assets))
			{
				DirectoryInfo fileSystem;
				extractorBuffer.TryGetValue(arc.Key, out fileSystem);
				// The first time a key is met, its output file is registered; the key is then
				// either copied straight away or given a temp folder in extractorBuffer for
				// extraction.
				if((fileSystem == null) && !(outInfo.Assets.ContainsKey(arc.Key)))
				{
					FileInfo dest = new FileInfo(Path.Combine(outInfo.Path.FullName, arc.Key));
					outInfo.Assets.Add(arc.Key, dest);
					if(!dest.Directory.Exists)
						dest.Directory.Create(_dSecurity);
					// A key found in only one mod is copied unchanged, with no extraction or
					// rebuild.
					if(assetSources.SelectMany(x => x.Assets).Count(y => y.Key == arc.Key) == 1)
					{
						arc.Value.CopyTo(dest.FullName);
						File.SetAccessControl(dest.FullName, _fSecurity);
						continue;
					}
					// Tracks which file names have already been extracted for this archive, so for
					// a name found in several mods the copy from the earliest mod in the list is
					// kept.
					extractedFiles.Add(arc.Key, new HashSet<string>());
					fileSystem = new DirectoryInfo(Path.Combine(tempAssetsDir, arc.Key));

					if(advanced)
						new Dialogs.MultiDialog("ARC",
						                        arc.Key,
						                        new object[]
						                        {
							                        "Close"
						                        }).Show();
					extractorBuffer.Add(arc.Key, fileSystem);
				}
				if(fileSystem != null)
				{
					var local = new ArcReader(arc.Value.OpenRead());
					foreach(AssetInfo file in local.GetFileInfo())
					{
						string name = local.GetString(file.NameOffset, file.NameLength);
						// Entries with an empty name are skipped; a name seen before falls to the
						// modstrings.txt branch or is dropped.
						if((name != "") && !extractedFiles[arc.Key].Contains(name))
						{
							extractedFiles[arc.Key].Add(name);
							// Null means the entry name points outside the temp folder for this
							// archive, so the entry is skipped.
							string path = GetContainedPath(fileSystem.FullName, name);
							if(path == null)
								continue;
							byte[] data = local.GetBytes(file);
							var dir = new DirectoryInfo(Path.GetDirectoryName(path));
							if(!dir.Exists)
								dir.Create(_dSecurity);
							File.WriteAllBytes(path, data);
							File.SetAccessControl(path, _fSecurity);
						}
						else if(name.ToLowerInvariant() == @"modstrings.txt")
						{
							// A repeated modstrings.txt is not dropped: each later mod's copy is
							// appended to the one already extracted, so the text from every mod
							// ends up in the rebuilt archive.
							byte[] data = local.GetBytes(file);
							string path = Path.Combine(fileSystem.FullName, name);
							using(var appendStream = File.Open(path, FileMode.Append, FileAccess.Write))
							{
								// Writes a line break (CR LF) first, so the appended text starts
								// on a new line.
								appendStream.Write(new byte[]
								                   {
									                   13,
									                   10
								                   }, 0, 2);
								appendStream.Write(data, 0, data.Length);
								appendStream.Flush(true);
								appendStream.Close();
							}
							File.SetAccessControl(path, _fSecurity);
						}
					}
				}
			}
			// The archive tool is taken from the IT folder when one is set, otherwise from the TQ
			// folder.
			string archiveTool = DirectoryChecker.GetArchiveTool(_pathInfo.ITDir == null ? _pathInfo.TQDir.FullName : _pathInfo.ITDir.FullName);
			foreach(var extract in extractorBuffer)
			{
				var file = outInfo.Assets[extract.Key];
				if(!file.Directory.Exists)
					file.Directory.Create(_dSecurity);
				// Packs the extracted temp folder into the output archive using the arguments
				// "<archive>" -update . "<folder>" 6.
				Process process = Process.Start(archiveTool,
				                                "\"" + file.FullName + "\" -update . \"" + extract.Value.FullName + "\" 6");
				// Polls once per second until the tool exits, so the temp folder is deleted only
				// after it has been read.
				while(!process.HasExited)
					Thread.Sleep(1000);
				foreach(FileInfo fileInfo in extract.Value.EnumerateFiles("*", SearchOption.AllDirectories))
					fileInfo.Delete();
				extract.Value.Delete(true);
				file.SetAccessControl(_fSecurity);
			}

			// Once all work is done, a modal dialog titled with the destination name confirms the
			// compile.
			new Dialogs.MultiDialog(outInfo.Name,
			                        FindResource("compileFinishedTextBlock"),
			                        new[]
			                        {
				                        FindResource("closeString")
			                        }) {Owner = this}.ShowDialog();
			// Rescans the mod folder so the new output folder shows up in the lists.
			UpdateMods();
		}

		#endregion

		/// <summary>
		/// Returns the full path of name inside baseDir, or null when it resolves outside it. The
		/// separator added to the base keeps a sibling such as C:\T\xy from passing for C:\T\x, and
		/// a name like ..\y.txt under C:\T\x resolves to C:\T\y.txt, which fails the prefix check
		/// and returns null.
		/// </summary>
		private static string GetContainedPath(string baseDir, string name)
		{
			string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
		}

		#region Events

		/// <summary>
		/// Runs the same compile, with the extra dialogs for combine results and rebuilt archives.
		/// </summary>
		private void AdvancedCompileButtonClick(object sender, RoutedEventArgs e)
		{
			Compile(true);
		}

		#endregion

		#endregion

		#region Localization

		#region Methods

		/// <summary>
		/// Only a German UI culture replaces the application's text resources; English and every
		/// other language keep the defaults.
		/// </summary>
		private static void Localize()
		{
			string culture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			switch(culture)
			{
				case "de":
					((App) Application.Current).ReplaceResources(
						(ResourceDictionary) Application.LoadComponent(new Uri(@"Locales/Text-de.xaml", UriKind.Relative)));
					break;
				case "en":
					break;
			}
		}

		#endregion

		#endregion

		#region Scanning / Browsing

		#region Events

		/// <summary>
		/// Clearing the path triggers the same refresh as choosing one, which also deletes the
		/// saved setting.
		/// </summary>
		private void TQDirDisableClick(object sender, RoutedEventArgs e)
		{
			_pathInfo.TQDir = null;
			tqDirectoryButton.IsChecked = false;
		}

		private void ITDirDisableClick(object sender, RoutedEventArgs e)
		{
			_pathInfo.ITDir = null;
			itDirectoryButton.IsChecked = false;
		}

		private void TQDirScanClick(object sender, RoutedEventArgs e)
		{
			ScanTQDir();
			tqDirectoryButton.IsChecked = false;
		}
		/// <summary>
		/// Leaves the TQ path unchanged when the registry holds no install location.
		/// </summary>
		private void ScanTQDir()
		{
			var installLocation = GetInstallLocation(@"SOFTWARE\Iron Lore\Titan Quest");
			if(installLocation != null)
				_pathInfo.TQDir = new DirectoryInfo(installLocation);
		}

		private void ITDirScanClick(object sender, RoutedEventArgs e)
		{
			ScanITDir();
			itDirectoryButton.IsChecked = false;
		}
		private void ScanITDir()
		{
			var installLocation = GetInstallLocation(@"SOFTWARE\Iron Lore\Titan Quest Immortal Throne");
			if(installLocation != null)
				_pathInfo.ITDir = new DirectoryInfo(installLocation);
		}

		/// <summary>
		/// The game's installer records its folder in the 32-bit view of HKEY_LOCAL_MACHINE; null
		/// when nothing is recorded.
		/// </summary>
		private static string GetInstallLocation(string keyName)
		{
			using(var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using(var key = baseKey.OpenSubKey(keyName))
				return key == null ? null : key.GetValue("Install Location") as string;
		}

		private void ModDirScanClick(object sender, RoutedEventArgs e)
		{
			ScanModDir();
			modDirectoryButton.IsChecked = false;
		}

		/// <summary>
		/// Only fills in a mod folder when none is set, so with a folder already chosen the scan
		/// keeps it. The IT custommaps folder is used if it exists; otherwise the TQ custommaps
		/// path is set even if that folder does not exist.
		/// </summary>
		private void ScanModDir()
		{
			string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if(_pathInfo.ModDir == null)
			{
				var itModDir = new DirectoryInfo(Path.Combine(myDocs, @"My Games\Titan Quest - Immortal Throne\custommaps"));
				if(itModDir.Exists)
					_pathInfo.ModDir = itModDir;
			}
			if(_pathInfo.ModDir == null)
				_pathInfo.ModDir = new DirectoryInfo(Path.Combine(myDocs, @"My Games\Titan Quest\custommaps"));
		}

		/// <summary>
		/// Cancelling the dialog keeps the current TQ path; the toggle button is unchecked in both
		/// cases.
		/// </summary>
		private void TQDirBrowseClick(object sender, RoutedEventArgs e)
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog
			             {
				             Description = (string) FindResource("tqDirBrowseDescription"),
				             ShowNewFolderButton = false
			             };
			if(dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				_pathInfo.TQDir = new DirectoryInfo(dialog.SelectedPath);
			tqDirectoryButton.IsChecked = false;
		}

		private void ITDirBrowseClick(object sender, RoutedEventArgs e)
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog
			             {
				             Description = (string) FindResource("itDirBrowseDescription"),
				             ShowNewFolderButton = false
			             };
			if(dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				_pathInfo.ITDir = new DirectoryInfo(dialog.SelectedPath);
			itDirectoryButton.IsChecked = false;
		}

		private void ModDirBrowseClick(object sender, RoutedEventArgs e)
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog
			             {
				             Description = (string) FindResource("modDirBrowseDescription"),
				             ShowNewFolderButton = false
			             };
			if(dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				_pathInfo.ModDir = new DirectoryInfo(dialog.SelectedPath);
			modDirectoryButton.IsChecked = false;
		}

		#endregion

		#endregion
	}
}
