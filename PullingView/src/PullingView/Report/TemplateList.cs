/*
 * Keeps an ordered list of .docx report templates and keeps it in step with the files on disk. The
 * templates come from a folder under the user's Personal directory, plus a default template stored
 * beside the assembly. The list is restored from a JSON array of paths (LoadFrom) and written back
 * (ToJArray). Both of these, and the settings getter, first run UpdateTemplates, which drops
 * entries whose files are gone, appends new files sorted by path, and pins the default at index 0.
 * MoveToTop_CallFromAppSettings lifts a chosen template to the top, just below the default. The
 * out flag filePathsChanged tells callers that the stored order or content changed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Zennorio.Utils;

namespace PullingView.Report;

internal class TemplateList
{
    /// <summary>
    /// IsDefault marks the template at DefaultTemplateFilePath; its display name is the translated
    /// "Default" instead of the file name.
    /// </summary>
    internal readonly record struct TemplateFile(string FilePath, string DisplayName, bool IsDefault = false);

    /// <summary>
    /// Templates stored in the <see cref="Environment.SpecialFolder.Personal"/> directory
    /// </summary>
    internal static string TemplateDirPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Northwind PullingTest Templates");

    internal static string DefaultTemplateFilePath => Path.Combine(Path.GetDirectoryName(typeof(TemplateList).Assembly.Location), "DefaultTemplate.docx");


    /// <summary>
    /// Index 0 holds the default template when one exists, followed by the remaining templates in
    /// their saved order.
    /// </summary>
    private readonly List<TemplateFile> templates = new();


    internal TemplateFile[] GetOrderedTemplateFiles_CallFromAppSettings(out bool filePathsChanged)
    {
        UpdateTemplates(out filePathsChanged);
        return templates.ToArray();
    }

    /// <summary>
    /// Example: the saved list is [A, B] and disk has [B, C, default]. A is removed and B stays. C
    /// and the default are appended, sorted by path ignoring case. The default then moves to index
    /// 0, giving [default, B, C], and filePathsChanged ends up true.
    /// </summary>
    private void UpdateTemplates(out bool filePathsChanged)
    {
        static bool Contains(List<TemplateFile> list, string path)
            => list.Any(t => FileLocker.IsSamePath(t.FilePath, path));

        filePathsChanged = false;
        List<TemplateFile> availableTemplates = GetAvailableTemplates();
        
        // The index advances only when the entry is kept, because RemoveAt shifts the next entry
        // into the current slot.
        for (int savedListIdx = 0; savedListIdx < this.templates.Count; /* increment inside loop body */) {
            if (Contains(availableTemplates, this.templates[savedListIdx].FilePath)) {
                savedListIdx++;
            } else {
                // Template file was deleted/moved, so clean up the saved list
                this.templates.RemoveAt(savedListIdx);
                filePathsChanged = true;
            }
        }
        
        
        // Afterwards availableTemplates holds only files that are not yet in the saved list, so
        // existing entries keep their positions.
        for (int availableListIndex = 0; availableListIndex < availableTemplates.Count; /* increment inside loop body */) {
            if (Contains(this.templates, availableTemplates[availableListIndex].FilePath)) {
                // Template was already in (sorted) saved paths list, so remove it from the to-be-added list
                availableTemplates.RemoveAt(availableListIndex);
            } else {
                availableListIndex++;
            }
        }

        if (availableTemplates.Count > 0) {
            availableTemplates.Sort(static (x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.FilePath, y.FilePath));
            this.templates.AddRange(availableTemplates);
            filePathsChanged = true;
        }

        if (FindDefault() is { } defaultTemplate) {
            MoveToTop_CallFromAppSettings(defaultTemplate.FilePath, out bool defaultMoved);
            filePathsChanged |= defaultMoved;
            // Rewrites the entry now at index 0 so the default always carries the translated
            // display name and IsDefault set to true.
            this.templates[0] = new TemplateFile(defaultTemplate.FilePath, Translations.Get("Default"), IsDefault: true);
        }
    }

    private TemplateFile? FindDefault()
        => templates.Where(static t => t.IsDefault).Cast<TemplateFile?>().FirstOrDefault();

    private static List<TemplateFile> GetAvailableTemplates()
    {
        List<TemplateFile> templates = new();

        if (Directory.Exists(TemplateDirPath)) {
            templates.AddRange(
                Directory.GetFiles(TemplateDirPath, "*.docx", SearchOption.TopDirectoryOnly)
                    .Where(static elem => !Path.GetFileName(elem).StartsWith("~$")) // filter out lock files
                    .Select(static filePath => new TemplateFile(filePath, Path.GetFileNameWithoutExtension(filePath)))
            );
        }

        if (File.Exists(DefaultTemplateFilePath)) {
            templates.Add(new TemplateFile(DefaultTemplateFilePath, Translations.Get("Default"), IsDefault: true));
        }

        return templates;
    }

    /// <summary>
    /// Does nothing when the path is not in the list. The target index is 0 if the path is the
    /// default or no default exists; otherwise it is 1, so the default stays first. With [default,
    /// A, B], moving B gives [default, B, A].
    /// </summary>
    internal void MoveToTop_CallFromAppSettings(string templateFilePath, out bool filePathsChanged)
    {
        filePathsChanged = false;

        // Check if template list has the file
        int cur = -1;
        for (int i = 0; i < templates.Count; i++) {
            if (FileLocker.IsSamePath(templates[i].FilePath, templateFilePath)) {
                cur = i;
                break;
            }
        }
        if (cur == -1)
            return;

        TemplateFile? defaultTemplate = FindDefault();
        int topIndex =
            FileLocker.IsSamePath(templateFilePath, defaultTemplate?.FilePath) || (defaultTemplate is null) ? 0 : 1;

        // There might not be anything to do...
        if (topIndex == cur)
            return;

        // Cut and insert
        TemplateFile t = templates[cur];
        templates.RemoveAt(cur);
        templates.Insert(topIndex, t);

        filePathsChanged = true;
    }

    internal JArray ToJArray()
    {
        // The change flag is not used here; the synced list is always returned.
        bool changed;
        UpdateTemplates(out changed);
        return new JArray(templates.Select(t => t.FilePath));
    }

    internal void LoadFrom(JArray array)
    {
        this.templates.Clear();
        // Loaded paths are matched against the default path only when that file exists; otherwise
        // def is null and no entry is marked default.
        string? def = DefaultTemplateFilePath;
        if (!File.Exists(def)) {
            def = null;
        }
        // A null array is treated as empty, so the list is then filled only from the files found
        // on disk.
        foreach (JToken item in array ?? new JArray()) {
            var path = (string)item;
            bool isDefault = FileLocker.IsSamePath(def, path);
            templates.Add(new TemplateFile(
                path,
                isDefault ? Translations.Get("Default") : Path.GetFileNameWithoutExtension(path),
                isDefault
            ));
        }

        UpdateTemplates(out var _);
    }
}
