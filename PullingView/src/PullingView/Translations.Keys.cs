/*
 * Each property reads the translation whose key is its own name, taken with nameof, so renaming a
 * property changes the key it asks for and the CSV must carry the new name. The properties are
 * expression-bodied, so every access calls Get again and returns whatever Get gives at that moment
 * rather than a value kept from the first read.
 */
namespace PullingView {
	/// <summary>
	/// Keys of the translations CSV that the code names through nameof; each gives the text in the
	/// current language.
	/// </summary>
	static partial class Translations {
		internal static string Error => Get(nameof(Error));
		internal static string Warning => Get(nameof(Warning));
		internal static string Untitled => Get(nameof(Untitled));
		internal static string report_FormTitle => Get(nameof(report_FormTitle));
		internal static string report_saveDialogTitle => Get(nameof(report_saveDialogTitle));
		internal static string report_invalidTargetDir_MsgBoxText => Get(nameof(report_invalidTargetDir_MsgBoxText));
		internal static string report_notATemplateFile_MsgBoxText => Get(nameof(report_notATemplateFile_MsgBoxText));
		internal static string report_templateIssuesDetected1_MsgBoxText => Get(nameof(report_templateIssuesDetected1_MsgBoxText));
		internal static string report_templateIssuesDetected2_MsgBoxText => Get(nameof(report_templateIssuesDetected2_MsgBoxText));
		internal static string report_templateLoadFailed_MsgBoxText => Get(nameof(report_templateLoadFailed_MsgBoxText));
		internal static string report_templateLocked_MsgBoxText => Get(nameof(report_templateLocked_MsgBoxText));
		internal static string report_targetLocked_MsgBoxText => Get(nameof(report_targetLocked_MsgBoxText));
	}
}
