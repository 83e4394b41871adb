/*
 * Provides the form's global error handling and its language switching. HandleException logs and
 * shows an error report, and RegisterUnhandledExceptionHandlers routes UI-thread, unobserved-task
 * and app-domain exceptions to it. BeginCreateSilentErrorReport builds a report in the background
 * with no dialog. SetTranslations applies the current language to every control and menu item
 * found by the two tree walkers. It then redoes decimal separators, the uniform combo box and the
 * graph.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;
using XDMessaging;
using System.Threading.Tasks;
using PullingCollect;
using Microsoft.Data.Sqlite;
using Zennorio.Streams.Sqlite;
using Zennorio.Log;
using Microsoft.Win32;
using Zennorio.Updater2;
using Zennorio.Taxonomy2;
using Zennorio.WinForms.Utils;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.IO.Pipes;
using System.Diagnostics.CodeAnalysis;
using Zennorio.Utils;
using Zennorio.ErrorReport;
using UnitsNet;
using static EldaRia.BiomechOutput;
using EldaRia;
using EldaRia.EN1991;
using System.Runtime.Remoting.Channels;

namespace PullingView
{
	public partial class MainForm : Form
	{
		#region Unhandled exception handling
		/// <summary>
		/// Serialises reporting on exceptionHandlerLock, so concurrent failures are handled one at
		/// a time. The compiler fills in the caller's file, member and line, which are passed to
		/// both the log and the report. A failure inside the handler is logged rather than
		/// rethrown.
		/// </summary>
		public static void HandleException(
		Exception ex, Action<PullingErrorReport> onReportCreated = null,
		[CallerFilePath] string file = "",
		[CallerMemberName] string member = "",
		[CallerLineNumber] int line = 0)
		{
			try
			{
				lock (exceptionHandlerLock)
				{
					FLog.Error("Unhandled exception!", ex, file, member, line);
					PullingErrorReport.HandleUsingErrorReportForm(Instance, ex, file, member, line, onReportCreated);
				}
			}
			catch (Exception ex2)
			{
				FLog.Error("Unhandled exception handler failed!", ex2);
			}
		}

		private static void RegisterUnhandledExceptionHandlers()
		{
			// Task exceptions are marked observed after reporting so the runtime treats them as
			// handled. An app-domain exception object that is not an Exception is ignored.
			Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(
				(s, e) => HandleException(e.Exception));
			TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(
				(s, e) => {HandleException(e.Exception); e.SetObserved();});
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
				(s, e) => { if (e.ExceptionObject is Exception exception) HandleException(exception); });
		}

		/// <summary>
		/// Runs on the thread pool and returns at once. The report is flagged silent and not sent
		/// by the user. File logging is switched off while saving or sending, and any failure is
		/// logged with the original caller's location.
		/// </summary>
		private void BeginCreateSilentErrorReport(Exception exception, bool trySend = true, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			Task.Run(async () =>
			{
				try
				{
					var errorReport = PullingErrorReport.FromException(exception);
					errorReport.UserClickedSend = false;
					errorReport.IsSilentReport = true;
					if (trySend)
					{
						await FLog.DisableFileLoggingWhileAsync(async () =>
							await errorReport.TrySaveAndSendAsync(CancellationToken.None));
					}
					else
					{
						FLog.DisableFileLoggingWhile(() => errorReport.TrySave());
					}
				}
				catch (Exception ex)
				{
					FLog.Error("Failed to send or save silent error report!", ex, file, member, line);
				}
			});
		}
		#endregion

		#region Language
		/// <summary>
		/// Retranslates every control, including the form itself, by its Name, with the Tag passed
		/// as an extra argument. An empty translation leaves the text unchanged, and a failure on
		/// one control is logged and skipped.
		/// </summary>
		internal void SetTranslations()
		{
			Translations.CurrentLanguage = AppSettings.GuiLanguage;
			var allControls = GetAllChildren(this);
			allControls.Add(this);
			foreach (var component in allControls)
			{
				try
				{
					var text = Translations.Get(component.Name, null, component.Tag as string);
					if (!string.IsNullOrEmpty(text))
						component.Text = text;
				}
				catch (Exception ex) {
					// Ignore, sometimes occurs when the child controls of SplitterPanel cannot return the parent form
					FLog.Error("Failed to set translation for control!", ex);
				}
			}
			// Menu items without a name are skipped because the name is the translation key.
			foreach (var item in GetAllMenuItems())
			{
				if (string.IsNullOrEmpty(item.Name))
					continue;
				var text = Translations.Get(item.Name);
				if (!string.IsNullOrEmpty(text))
					item.Text = text;
			}
			UpdateFormTitle();
			UpdateTextBoxDecimalSeparators();
			FillUniformBiomechComboBox();
			zedGraph.Invalidate();
			refreshAll();
		}
		#endregion

		#region Get All Children
		/// <summary>
		/// Depth-first, with each child's descendants listed before the child itself.
		/// </summary>
		private static List<Control> GetAllChildren(Control container)
		{
			List<Control> controlList = new List<Control>();
			foreach (Control c in container.Controls)
			{
				controlList.AddRange(GetAllChildren(c));
				controlList.Add(c);
			}
			return controlList;
		}

		/// <summary>
		/// Walks the main menu and the two context menus breadth-first, using the list as a queue.
		/// Each menu item's drop-down children are appended and every item is returned. At top
		/// level, only ToolStripMenuItem entries of the context menus are taken.
		/// </summary>
		private List<ToolStripItem> GetAllMenuItems()
		{
			List<ToolStripItem> itemsToProcess = menuStrip.Items.Cast<ToolStripItem>().ToList();
			new ContextMenuStrip[] { biomechanicsMenuStrip, graphMenuStrip }.ToList().ForEach(contextMenu =>
			{
				itemsToProcess.AddRange(contextMenu.Items.OfType<ToolStripMenuItem>());
			});

			var itemsFlatList = new List<ToolStripItem>();

			while (itemsToProcess.Count > 0)
			{
				var currentItem = itemsToProcess[0];
				itemsToProcess.RemoveAt(0);

				if (currentItem is ToolStripMenuItem toolStripMenuItem)
				{
					itemsToProcess.AddRange(toolStripMenuItem.DropDownItems.Cast<ToolStripItem>());
				}

				itemsFlatList.Add(currentItem);
			}

			return itemsFlatList;
		}
		#endregion /Get All Children */

		#region Text Box Translation
		/// <summary>
		/// Replaces every '.' and ',' in these boxes with the current separator. With a comma
		/// separator, "1.5" becomes "1,5" and "1,234.5" becomes "1,234,5".
		/// </summary>
		private void UpdateTextBoxDecimalSeparators()
		{
			bool HasChar(string str, char ch) => (str?.IndexOf(ch) ?? -1) == -1 ? false : true;
			var textBoxes = new TextBox[]
			{
				tbRopeHeight, tbAnchorTreeLevel, tbAnchorTreeDistance,
				tbDrag, tbWind, tbCrownArea, tbCrownCenterHeight,
				tbElasticLimit, tbElasto1Height, tbElasto2Height
			};
			var decSep = CurrentDecimalSeparator;
			foreach (var textBox in textBoxes)
			{
				var text = textBox.Text;
				if (HasChar(text, '.') || HasChar(text, ','))
					textBox.Text = text.Replace(".", decSep).Replace(",", decSep);
			}
		}
		#endregion

		#region Graph
		/// <summary>
		/// Divides the value by 10 to the power of the axis magnitude so labels match the scaled
		/// axis; for example, Mag 3 turns 2500 into 2.5. The result uses the axis format, or
		/// ZedGraph's default, in the app's number culture. An error is reported and gives an empty
		/// label.
		/// </summary>
		string GraphAxis_ScaleFormatEvent(ZedGraph.GraphPane pane, ZedGraph.Axis axis, double val, int index)
		{
			try
			{
				string format = axis.Scale.Format ?? ZedGraph.Scale.Default.Format;
				double divider = Math.Pow(10, axis.Scale.Mag);
				var dispVal = val / divider;
				return dispVal.ToString(format, WinFormsUtils.NumberCulture);
			}
			catch (Exception ex)
			{
				HandleException(ex);
				return string.Empty;
			}
		}
		#endregion Graph */
		#region Language
		/// <summary>
		/// The change handler is detached while the list is refilled, so setting the selection does
		/// not switch languages, and it is reattached in finally. An unknown current language
		/// (index -1) selects the first entry.
		/// </summary>
		private void FillLanguagesComboBox()
		{
			languagesComboBox.SuspendLayout();
			languagesComboBox.SelectedIndexChanged -= languagesComboBox_SelectedIndexChanged;
			try
			{
				var languages = Translations.AllTranslations.SupportedLanguages;
				int currentLang = Array.IndexOf(languages, Translations.CurrentLanguage);
				languagesComboBox.Items.Clear();
				languagesComboBox.Items.AddRange(languages.Select(GetLangugeDisplayName).ToArray());
				languagesComboBox.SelectedIndex = Math.Max(0, currentLang);
			}
			finally
			{
				languagesComboBox.ResumeLayout();
				languagesComboBox.SelectedIndexChanged += languagesComboBox_SelectedIndexChanged;
			}
		}

		private static string GetLangugeDisplayName(CultureInfo language)
		{
			if (language == null)
				throw new ArgumentNullException(nameof(language));
			// Uses the parent culture's native name and title-cases the first word; for example,
			// fr-FR gives "Français". A neutral language, whose parent is the invariant culture,
			// uses its own name.
			var names = (string.IsNullOrEmpty(language.Parent?.Name) ? language : language.Parent).NativeName.Split();
			names[0] = language.TextInfo.ToTitleCase(names[0]);
			return string.Join(" ", names);
		}
		#endregion /Language */
	}
}
