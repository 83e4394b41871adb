/*
 * Shows one taxonomy node's Latin and translated names and a table of its wood properties as
 * culture-formatted text with units, plus a tooltip for each property. Assigning a node drives the
 * display: a null node blanks the names, hides the table and disables the control, while a
 * non-null node fills every value label. Assigning a translation dictionary relabels the captions
 * and fills the tooltips, and the two flags toggle the translated-name row and switch the density
 * source. Each setter returns early when the value is unchanged, so reassigning the same node does
 * not refresh the labels.
 */
using Zennorio.Translation3;
using Zennorio.WinForms.Utils;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zennorio.Taxonomy2.WinForms
{
  public partial class Taxonomy2NodeView: UserControl
  {
    #region Fields

    private TaxonomyNode _taxonomyNode;
    private TranslationDictionary _currentTranslations;
    /// <summary>
    /// Starts true, matching the designer layout in which the translated-name row is visible.
    /// </summary>
    private bool _showTranslations = true;
    private bool _showGreenDensity = true;
    /// <summary>
    /// Catalog argument for every dictionary lookup in SetTranslations_CallFromUI.
    /// </summary>
    const string Catalog = "Taxonomy2NodeView";

    #endregion

    #region Constructors

    public Taxonomy2NodeView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// An empty Latin box on load disables the view and hides the table with its designer
    /// placeholder values; this happens when no node has filled the box yet, or when the node's
    /// AllLatin is empty.
    /// </summary>
    private void TaxonomyNodeView_Load(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(tbName.Text))
      {
        DisableDisplay();
      }
    }
    #endregion

    #region Public Interface

    [Browsable(false),
      DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TaxonomyNode TaxonomyNode_CallFromUI
    {
      get
      {
        return _taxonomyNode;
      }
      set
      {
        // Reference check only: reassigning the same instance after its values changed does not
        // re-read them.
        if (ReferenceEquals(_taxonomyNode, value))
        {
          return;
        }
        _taxonomyNode = value;

        UpdateContent_CallFromUI();
      }
    }

    [Browsable(false),
     DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TranslationDictionary CurrentTranslations_CallFromUI
    {
      get
      {
        return _currentTranslations;
      }
      set
      {
        // Null replaced by null is also skipped; assigning null stores it, but the captions
        // already set stay as they were.
        if (ReferenceEquals(_currentTranslations, value))
        {
          return;
        }

        _currentTranslations = value;
        SetTranslations_CallFromUI();
      }
    }

    [Browsable(false),
     DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowTranslations_CallFromUI
    {
      get
      {
        return _showTranslations;
      }
      set
      {
        if (_showTranslations == value)
        {
          return;
        }
        _showTranslations = value;

        // Only visibility changes; EnableDisplay still fills the translation box while it is
        // hidden.
        TranslatedName_Label.Visible = value;
        tbNameTranslation.Visible = value;

      }
    }

    [Browsable(false),
     DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowGreenDensity_CallFromUI
    {
      get
      {
        return _showGreenDensity;
      }
      set
      {
        if (_showGreenDensity == value)
        {
          return;
        }
        _showGreenDensity = value;
        // Switching density only redraws when a node is displayed; the next node assignment picks
        // the new choice up.
        if (TaxonomyNode_CallFromUI != null)
        {
          EnableDisplay();
        }
      }
    }

    #endregion

    #region Private methods

    private void UpdateContent_CallFromUI()
    {
      if (TaxonomyNode_CallFromUI == null)
      {
        DisableDisplay();
        return;
      }
      EnableDisplay();
    }

    private void DisableDisplay()
    {
      tbName.Text = string.Empty;
      tbNameTranslation.Text = string.Empty;
      Properties_TableLayoutPanel.Visible = false;
      Enabled = false;
    }

    private void EnableDisplay()
    {
      // Language and number culture are read on every call, so a change shows up only on the next
      // redraw.
      var lang = WinFormsUtils.Translations.CurrentAssemblyLanguage;
      var numberCulture = WinFormsUtils.NumberCulture;

      var node = TaxonomyNode_CallFromUI;

      Enabled = true;
      tbName.Text = node.AllLatin;
      // A node with no translation shows an empty box rather than failing.
      tbNameTranslation.Text = node.GetAllTranslationsOrNull(lang, false) ?? string.Empty;
      Properties_TableLayoutPanel.Visible = true;

      AValue_Label.Text = node.A.ToString("0.###", numberCulture);
      // The flag picks green or dry density; F0 rounds to whole units, e.g. 512.6 becomes "513
      // kg/m3".
      var density = ShowGreenDensity_CallFromUI ? node.GreenWoodDensityKgPerM3 : node.DryDensityMC12;
      DensityValue_Label.Text = density.ToString("F0", numberCulture) + " kg/m3";
      DragFactorValue_Label.Text = node.DragFactor_Wessolly.ToString("0.##", numberCulture);
      // Multiplying by ten gives the per-mille figure shown, e.g. 0.25 becomes "2.5 ‰" under a
      // culture with a decimal point.
      var elasticLimit = node.ElasticLimit * 10;
      ElasticLimitValue_Label.Text = elasticLimit.ToString("0.##", numberCulture) + " ‰";
      MORValue_Label.Text = node.YieldStrength.ToString("0.#", numberCulture) + " MPa";      
      // Nodes without a radial reference velocity get an empty value cell, but the row itself
      // stays visible.
      RadialRefVelocityValue_Label.Text = node.HasRadialReferenceVelocity ? node.RadialReferenceVelocity.ToString("F0", numberCulture) + " m/s" : string.Empty;
    }

    private void SetTranslations_CallFromUI()
    {
      var dict = CurrentTranslations_CallFromUI;
      if (dict == null)
      {
        return;
      }

      dict.SetCatKey(LatinName_Label, Catalog, "Latin_Label");
      dict.SetCatKey(TranslatedName_Label, Catalog, "Translated_Label");
      dict.SetCatKey(Properties_Box, Catalog, null);
      dict.SetCatKey(Density_Label, Catalog, null);
      dict.SetCatKey(DragFactor_Label, Catalog, null);
      dict.SetCatKey(ElasticLimit_Label, Catalog, null);
      dict.SetCatKey(RadialRefVelocity_Label, Catalog, null);
      dict.SetCatKey(MOR_Label, Catalog, "YieldStrength_Label");

      // The A tooltip title is the fixed letter, not a dictionary lookup.
      A_ContextHelp.ToolTipTitle = "A";
      A_ContextHelp.ToolTipText = dict[Catalog, "A_ContextHelp_Text", true];

      Density_ContextHelp.ToolTipTitle = dict[Catalog, "Density_Label", true];
      Density_ContextHelp.ToolTipText = dict[Catalog, "Density_ContextHelp_Text", true];

      // These two titles copy the labels' current Text, so they rely on the SetCatKey calls above
      // having run first.
      DragFactor_ContextHelp.ToolTipTitle = DragFactor_Label.Text;
      DragFactor_ContextHelp.ToolTipText = dict[Catalog, "DragFactor_ContextHelp_Text", true];

      ElasticLimit_ContextHelp.ToolTipTitle = ElasticLimit_Label.Text;
      ElasticLimit_ContextHelp.ToolTipText = dict[Catalog, "ElasticLimit_ContextHelp_Text", true];

      // The MOR row uses the YieldStrength keys for its caption, tooltip title and tooltip text.
      MOR_ContextHelp.ToolTipTitle = dict[Catalog, "YieldStrength_Label", true];
      MOR_ContextHelp.ToolTipText = dict[Catalog, "YieldStrength_ContextHelp_Text", true];

      RadialRefVelocity_ContextHelp.ToolTipTitle = dict[Catalog, "RadialRefVelocity_Label", true];
      RadialRefVelocity_ContextHelp.ToolTipText = dict[Catalog, "RadialRefVelocity_ContextHelp_Text", true];
    }

    #endregion
  }
}
