/*
 * Builds HTML text that shows wind-load and tree-load calculations step by step, appending every
 * fragment to one shared StringBuilder. Most quantities come in three forms that callers chain in
 * sequence: a symbolic formula, the same formula with numbers filled in through NumberFormatter,
 * and a result line. NewLine, EquationPadding, Header, Title and Translation place headings,
 * spacing and explanatory text between the formulas. Explanatory text is looked up in the
 * translation dictionary by category and key, and its placeholder tokens are then swapped for HTML
 * symbols, a standard reference and caller values. The accumulated markup is read with ToString or
 * converted by ToRTF, and since nothing clears it, one instance holds one growing document.
 */
using Zennorio.Translation3;
using System;
using System.Text;
using System.Linq;
using UnitsNet;

namespace EldaRia.EN1991
{
    /// <summary>
    /// Every public step returns the same instance, so calls chain and their output appears in call
    /// order.
    /// </summary>
    internal class HtmlFormulaBuilder
    {
        /// <summary>
        /// Source of all text used by Header, Title and Translation; the constructor rejects null.
        /// </summary>
        private readonly TranslationDictionary translations;
        private const string DefaultTranslationCategory = "EN1991_FormulaExplanations";
        /// <summary>
        /// Category used by any lookup that gets no category of its own; the constructor guarantees
        /// it is neither null nor empty.
        /// </summary>
        private readonly string translationCategory;
        /// <summary>
        /// The only mutable state. Appends go here and are never reset, so a second ToString call
        /// returns the earlier text plus anything appended since.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        internal HtmlFormulaBuilder(TranslationDictionary translationDict, string translationCategory = DefaultTranslationCategory)
        {
            if (string.IsNullOrEmpty(translationCategory))
                throw new ArgumentException("Invalid translation category!");
            this.translations = translationDict ?? throw new ArgumentNullException(nameof(translationDict));
            this.translationCategory = translationCategory;
        }

        /// <summary>
        /// HTML snippets for formula symbols: italic letters with subscripts. Several methods put a
        /// value in place of a variable by replacing the substring Symbol.Z inside another symbol.
        /// For example, CrZ with z replaced by a formatted 10 m height reads c_r followed by that
        /// height in parentheses.
        /// </summary>
        private static class Symbol
        {
            internal const string Kr = "<i>k</i><sub>r</sub>";
            internal const string Z = "<i>z</i>";
            internal const string Z0 = "<i>z</i><sub>0</sub>";
            internal const string Z0_II = "<i>z</i><sub>0,II</sub>";
            internal const string CrZ = "<i>c</i><sub>r</sub>(<i>z</i>)";
            internal const string Zmin = "<i>z</i><sub>min</sub>";
            internal const string Zmax = "<i>z</i><sub>max</sub>";
            internal const string VmZ = "<i>v</i><sub>m</sub>(<i>z</i>)";
            internal const string CoZ = "<i>c</i><sub>o</sub>(<i>z</i>)";
            internal const string Vb = "<i>v</i><sub>b</sub>";
            internal const string IvZ = "<i>I</i><sub>v</sub>(<i>z</i>)";
            internal const string Kl = "<i>k</i><sub>l</sub>";
            internal const string QpZ = "<i>q</i><sub>p</sub>(<i>z</i>)";
            internal const string Rho = "<i>ρ</i>";
            internal const string CsCd = "<i>c</i><sub>s</sub><i>c</i><sub>d</sub>";
            internal const string V = "<i>V</i>";
            internal const string M = "<i>m</i>";
            internal const string H = "<i>H</i>";
            internal const string Alpha = "<i>α</i>";
            internal const string PI = "<i>π</i>";
            internal const string DBH = "<i>DBH</i>";
            internal const string Fw = "<i>F</i><sub>w</sub>";
            internal const string Fg = "<i>F</i><sub>g</sub>";
            internal const string Cf = "<i>c</i><sub>f</sub>";
            internal const string Aref = "<i>A</i><sub>ref</sub>";
            internal const string r = "<i>r</i>";
            internal const string u = "<i>u</i>";
            internal const string Cd = "<i>c</i><sub>d</sub>";
            internal const string A = "<i>A</i>";
        }

        /// <summary>
        /// Single write path for every public method; returning this is what makes chaining work.
        /// </summary>
        private HtmlFormulaBuilder Append(string str)
        {
            sb.Append(str);
            return this;
        }

        internal HtmlFormulaBuilder NewLine()
        {
            return Append("<br/>");
        }

        internal HtmlFormulaBuilder Kr()
        {
            return Append($"{Symbol.Kr} = {NumberFormatter.Format(0.19, 2)} · ( {Symbol.Z0} / {Symbol.Z0_II} )<sup>{NumberFormatter.Format(0.07, 2)}</sup>");
        }

        /// <summary>
        /// In the substituted form, the given roughness length is divided by the z0 of
        /// TerrainCategory.Agriculture. Both are printed in metres with two decimals, and 0.19 and
        /// the exponent 0.07 are printed via Format.
        /// </summary>
        internal HtmlFormulaBuilder Kr(in Length z0)
        {
            return Append($"{Symbol.Kr} = {NumberFormatter.Format(0.19, 2)} · ( {NumberFormatter.ToHeightM(z0)} / {NumberFormatter.ToHeightM(TerrainCategory.Agriculture.Z0)} )<sup>{NumberFormatter.Format(0.07, 2)}</sup>");
        }

        internal HtmlFormulaBuilder Kr_Result(double kr)
        {
            return Append($"{Symbol.Kr} = {NumberFormatter.ToKr(kr)}");
        }

        /// <summary>
        /// The instance versions give the range condition in symbols. The static overloads below
        /// give the same condition with formatted heights.
        /// </summary>
        private string ForZBetweenZminZmax()
        {
            return "for <i>z</i><sub>min</sub> ≤ <i>z</i> ≤ <i>z</i><sub>max</sub>";
        }

        private static string ForZBetweenZminZmax(in Length z_min, in Length z, in Length z_max)
        {
            return $"for {NumberFormatter.ToHeightM(z_min)} ≤ {NumberFormatter.ToHeightM(z)} ≤ {NumberFormatter.ToHeightM(z_max)}";
        }

        private string ForZLessThanZmin()
        {
            return "for <i>z</i> ≤ <i>z</i><sub>min</sub>";
        }

        private static string ForZLessThanZmin(in Length z, in Length z_min)
        {
            return $"for {NumberFormatter.ToHeightM(z)} ≤ {NumberFormatter.ToHeightM(z_min)}";
        }

        internal HtmlFormulaBuilder CrZ_BetweenZminZmax()
        {
            return Append($"{Symbol.CrZ} = {Symbol.Kr} · ln( {Symbol.Z} / {Symbol.Z0} )    {this.ForZBetweenZminZmax()}");
        }

        /// <summary>
        /// The z inside the c_r(z) symbol is replaced by the formatted height. The left side
        /// therefore shows the actual height, and the right side shows kr to three decimals and the
        /// log ratio.
        /// </summary>
        internal HtmlFormulaBuilder CrZ_BetweenZminZmax(in Length z, double kr, in Length z0, in Length z_min, in Length z_max)
        {
            return Append($"{Symbol.CrZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToKr(kr)} · ln( {NumberFormatter.ToHeightM(z)} / {NumberFormatter.ToHeightM(z0)} )    {ForZBetweenZminZmax(z_min, z, z_max)}");
        }

        internal HtmlFormulaBuilder CrZ_LessThanZmin()
        {
            // Below z_min, the symbol is rewritten with z_min in place of z, giving c_r(z) =
            // c_r(z_min).
            return Append($"{Symbol.CrZ} = {Symbol.CrZ.Replace(Symbol.Z, Symbol.Zmin)}             {this.ForZLessThanZmin()}");
        }

        internal HtmlFormulaBuilder CrZ_LessThanZmin(in Length z, in Length z_min)
        {
            // Same rewrite, but both sides carry formatted heights. With z = 2 m and z_min = 5 m,
            // it reads c_r at 2 m equals c_r at 5 m, followed by the condition 2 m ≤ 5 m in metres
            // with two decimals.
            return Append($"{Symbol.CrZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {Symbol.CrZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z_min))}             {ForZLessThanZmin(z, z_min)}");
        }

        internal HtmlFormulaBuilder CrZ_Result(in Length z, double cr_z)
        {
            return Append($"{Symbol.CrZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToCrZ(cr_z)}");
        }

        internal HtmlFormulaBuilder VmZ()
        {
            return Append($"{Symbol.VmZ} = {Symbol.CrZ} · {Symbol.CoZ} · {Symbol.Vb}");
        }

        internal HtmlFormulaBuilder VmZ(in Length z, double cr_z, double co_z, in Speed vb)
        {
            return Append($"{Symbol.VmZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToCrZ(cr_z)} · {NumberFormatter.ToCoZ(co_z)} · {NumberFormatter.ToSpeedMps(vb)}");
        }

        internal HtmlFormulaBuilder VmZ_Result(in Length z, in Speed vm_z)
        {
            return Append($"{Symbol.VmZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToSpeedMps(vm_z)}");
        }

        internal HtmlFormulaBuilder IvZ_BetweenZminZmax()
        {
            return Append($"{Symbol.IvZ} = {Symbol.Kl} / ( {Symbol.CoZ} · ln({Symbol.Z} / <i>z</i><sub>0</sub>) )      {this.ForZBetweenZminZmax()}");
        }

        internal HtmlFormulaBuilder IvZ_BetweenZminZmax(double kl, double co_z, in Length z, in Length z0, in Length z_min, in Length z_max)
        {
            return Append($"{Symbol.IvZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToKl(kl)} / ( {NumberFormatter.ToCoZ(co_z)} · ln({NumberFormatter.ToHeightM(z)} / {NumberFormatter.ToHeightM(z0)}) )      {ForZBetweenZminZmax(z_min, z, z_max)}");
        }

        /// <summary>
        /// The result line repeats the range condition with actual heights, so the reader sees
        /// which branch produced the value.
        /// </summary>
        internal HtmlFormulaBuilder IvZ_Result(in Length z, double iv_z, in Length z_min, in Length z_max)
        {
            return Append($"{Symbol.IvZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToIvZ(iv_z)}      {ForZBetweenZminZmax(z_min, z, z_max)}");
        }

        internal HtmlFormulaBuilder IvZ_LessThanZmin()
        {
            return Append($"{Symbol.IvZ} = {Symbol.IvZ.Replace(Symbol.Z, Symbol.Zmin)}      {this.ForZLessThanZmin()}");
        }

        internal HtmlFormulaBuilder IvZ_LessThanZmin(in Length z, in Length z_min)
        {
            // Mirrors CrZ_LessThanZmin: below z_min, the turbulence intensity at z is shown as
            // equal to the value at z_min.
            return Append($"{Symbol.IvZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {Symbol.IvZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z_min))}      {ForZLessThanZmin(z, z_min)}");
        }

        internal HtmlFormulaBuilder QpZ()
        {           
            // The squared mean wind speed is built by inserting a superscript 2 before the "(z)"
            // of the v_m(z) symbol.
            return Append($"{Symbol.QpZ} = [1 + 7 · {Symbol.IvZ}] · 1/2 · {Symbol.Rho} · {Symbol.VmZ.Replace("(<i>z</i>)", "<sup>2</sup>(<i>z</i>)")}");
        }

        internal HtmlFormulaBuilder QpZ(in Length z, double iv_z, in Density rho, in Speed vm_z)
        {
            // The factor 0.5 is printed with one decimal. The density carries its HTML unit, and
            // the formatted mean speed is wrapped in parentheses before being squared.
            return Append($"{Symbol.QpZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = [1 + 7 · {NumberFormatter.ToIvZ(iv_z)}] · {NumberFormatter.Format(0.5, 1)} · {NumberFormatter.ToDensityKgPerM3(rho, true)} · ({NumberFormatter.ToSpeedMps(vm_z)})<sup>2</sup>");
        }

        internal HtmlFormulaBuilder QpZ_Result(in Length z, in Pressure qp_z)
        {
            return Append($"{Symbol.QpZ.Replace(Symbol.Z, NumberFormatter.ToHeightM(z))} = {NumberFormatter.ToPressureNpm2(qp_z, true)}");
        }

        internal HtmlFormulaBuilder Fw(string name = "")
        {
            // An optional name becomes a second subscript entry after a comma. For example, name
            // "2" turns F_w, c_f and A_ref into F_w,2, c_f,2 and A_ref,2, while an empty or null
            // name adds nothing. The peak pressure is shown at z_e by adding an "e" subscript to
            // the z inside q_p(z).
            string nameAppend = string.IsNullOrEmpty(name) ? string.Empty : ("," + name);
            return Append($"<i>F</i><sub>w{nameAppend}</sub> = {Symbol.CsCd} · <i>c</i><sub>f{nameAppend}</sub> · {Symbol.QpZ.Replace(Symbol.Z, Symbol.Z + "<sub>e</sub>")} · <i>A</i><sub>ref{nameAppend}</sub>");
        }

        internal HtmlFormulaBuilder Fw(in double cs_cd, in double c_f, in Pressure qp_z, in Area a_ref, string name = "")
        {
            // Same comma rule for the name, with c_sc_d printed to one decimal, c_f to two, and
            // pressure and area with HTML units.
            return Append($"<i>F</i><sub>w{(string.IsNullOrEmpty(name) ? "" : ("," + name))}</sub> = {NumberFormatter.ToCsCd(cs_cd)} · {NumberFormatter.ToCf(c_f)} · {NumberFormatter.ToPressureNpm2(qp_z, true)} · {NumberFormatter.ToAreaM2(a_ref, true)}");
        }

        internal HtmlFormulaBuilder Fw_Result(in Force f_w, string name = "")
        {
            return Append($"<i>F</i><sub>w{(string.IsNullOrEmpty(name) ? "" : ("," + name))}</sub> = {NumberFormatter.ToForceN(f_w)}");
        }

        internal HtmlFormulaBuilder WindTorque(string name = "")
        {
            // τ takes the name as a plain subscript via ToSub, while the force keeps the comma
            // form. For example, name "A" gives τ_A = r_A · F_w,A.
            return Append($"𝜏{ToSub(name)} = {Symbol.r}{ToSub(name)} · F<sub>w{(string.IsNullOrEmpty(name) ? "" : ("," + name))}</sub>");
        }

        /// <summary>
        /// centerHeight is printed as the lever arm in metres, and the force is rounded to whole
        /// newtons.
        /// </summary>
        internal HtmlFormulaBuilder WindTorque(in Length centerHeight, in Force force, string name = "")
        {
            return Append($"𝜏{ToSub(name)} = {NumberFormatter.ToHeightM(centerHeight)} · {NumberFormatter.ToForceN(force)}");
        }

        internal HtmlFormulaBuilder Torque_Result(in Torque torque, string name = "")
        {
            return Append($"𝜏{ToSub(name)} = {NumberFormatter.ToTorqueNm(torque)}");
        }

        internal HtmlFormulaBuilder TorqueSum(string[] rightSideNames, string leftSideName = "")
        {           
            // Joins the named torques with " + ". For example, names {"1","2"} with left name
            // "tot" give τ_tot = τ_1 + τ_2. An empty array leaves the right side blank, and a null
            // array makes Select throw ArgumentNullException.
            return Append($"𝜏{ToSub(leftSideName)} = {string.Join(" + ", rightSideNames.Select((n) => "𝜏" + ToSub(n)))}");
        }

        internal HtmlFormulaBuilder TorqueSum(Torque[] rightSideValues, string leftSideName = "")
        {
            // Same join, with each value formatted as whole newton-metres.
            return Append($"𝜏{ToSub(leftSideName)} = {string.Join(" + ", rightSideValues.Select((t) => NumberFormatter.ToTorqueNm(t)))}");
        }

        /// <summary>
        /// A null or empty name gives no subscript, so callers pass "" or null to get the bare
        /// symbol.
        /// </summary>
        private static string ToSub(string name)
        {
            return string.IsNullOrEmpty(name) ? string.Empty : ("<sub>" + name + "</sub>");
        }

        internal HtmlFormulaBuilder TreeVolume_AreaSymbol()
        {
            return Append($"{Symbol.V} = {Symbol.A} · <i>L</i><sub>tree</sub>");
        }

        internal HtmlFormulaBuilder TreeVolume_AreaDetails()
        {
            return Append($"{Symbol.V} = ({Symbol.DBH} / 2)<sup>2</sup> · {Symbol.PI} · <i>L</i><sub>tree</sub>");
        }

        internal HtmlFormulaBuilder TreeVolume(in Length DBH, in Length treeLength)
        {
            // π is printed rounded to two decimals; the diameter and length are in metres.
            return Append($"{Symbol.V} = ({NumberFormatter.ToHeightM(DBH)} / 2)<sup>2</sup> · {NumberFormatter.Format(Math.PI, 2)} · {NumberFormatter.ToHeightM(treeLength)}");
        }

        internal HtmlFormulaBuilder TreeVolume_Result(in Volume volume)
        {
            return Append($"{Symbol.V} = {NumberFormatter.ToVolumeM3(volume, true)}");
        }


        internal HtmlFormulaBuilder StripMass(string name)
        {
            // The strip mass is shown as the tree mass scaled by the strip's share of the tree
            // height. That expression is then expanded into density times volume times the same
            // ratio.
            return Append($"{Symbol.M}{ToSub(name)} = {Symbol.M}{ToSub("tree")} · ({Symbol.H}{ToSub(name)} / {Symbol.H}{ToSub("tree")}) = {Symbol.Rho}{ToSub("tree")} · {Symbol.V} · ({Symbol.H}{ToSub(name)} / {Symbol.H}{ToSub("tree")})");
        }

        internal HtmlFormulaBuilder StripMass(in Density treeDensity, in Volume treeVolume, in Length stripHeight, in Length treeHeight, string name)
        {
            return Append($"{Symbol.M}{ToSub(name)} = {NumberFormatter.ToDensityKgPerM3(treeDensity, true)} · {NumberFormatter.ToVolumeM3(treeVolume, true)} · ({NumberFormatter.ToHeightM(stripHeight)} / {NumberFormatter.ToHeightM(treeHeight)})");
        }

        internal HtmlFormulaBuilder StripMass_Result(in Mass mass, string name)
        {
            return Append($"{Symbol.M}{ToSub(name)} = {NumberFormatter.ToMassKg(mass)}");
        }

        /// <summary>
        /// These static helpers expose the same symbol markup for text built outside this builder.
        /// </summary>
        internal static string Symbol_M(string name) => Symbol.M + ToSub(name);

        internal static string Symbol_H(string name) => Symbol.H + ToSub(name);

        internal HtmlFormulaBuilder Fg(string forceName = null, string massName = null)
        {
            // The subscript of F comes from EN1991ImplStandard.CombineNames applied to "g" and the
            // force name, then wrapped by ToSub.
            return Append($"<i>F</i>{ToSub(EN1991ImplStandard.CombineNames("g", forceName))} = {Symbol.M}{ToSub(massName)} · <i>g</i>");
        }

        internal HtmlFormulaBuilder Fg(in Mass mass, in Acceleration acceleration, string name = null)
        {
            return Append($"<i>F</i>{ToSub(EN1991ImplStandard.CombineNames("g", name))} = {NumberFormatter.ToMassKg(mass)} · {NumberFormatter.ToAccelerationMps2(acceleration, true)}");
        }

        internal HtmlFormulaBuilder Fg_Result(in Force force, string name = null)
        {
            return Append($"<i>F</i>{ToSub(EN1991ImplStandard.CombineNames("g", name))} = {NumberFormatter.ToForceN(force)}");
        }

        internal HtmlFormulaBuilder SelfWeightTorque(string selfWeightTorqueName, string stripName, string forceName = null)
        {            
            // The torque subscript combines the torque and strip names. The lever arm is H with
            // subscript "center," plus the strip name, which is the same markup that
            // Symbol_Hcenter returns.
            return Append($"𝜏{ToSub(EN1991ImplStandard.CombineNames(selfWeightTorqueName, stripName))} = <i>F</i>{ToSub(EN1991ImplStandard.CombineNames("g", forceName))} · sin({Symbol.Alpha}) · {Symbol.H}{ToSub("center," + stripName)}");
        }

        internal HtmlFormulaBuilder SelfWeightTorque(in Force force, in Angle alpha, in Length centerHeight, string torqueName)
        {
            // The angle is printed in degrees with two decimals inside sin().
            return Append($"𝜏{ToSub(torqueName)} = {NumberFormatter.ToForceN(force)} · sin({NumberFormatter.ToAngleDeg(alpha, 2)}) · {NumberFormatter.ToHeightM(centerHeight)}");
        }

        internal static string Symbol_Hcenter(string stripName) => Symbol.H + ToSub("center," + stripName);

        internal HtmlFormulaBuilder DragEquation()
        {
            return Append($"{Symbol.Fw} = (1/2) · 𝜌 · {Symbol.u}<sup>2</sup> · {Symbol.Cd} · {Symbol.A}");
        }

        internal HtmlFormulaBuilder DragEquation(in Density airDensity, in Speed windSpeed, in Area surfaceArea, double dragCoefficient, string name = "")
        {
            // Terms are printed in the same order as the symbolic form: density, squared speed,
            // drag coefficient to two decimals, then area.
            return Append($"{Symbol.Fw} = 0.5 · {NumberFormatter.ToDensityKgPerM3(airDensity, true)} · ({NumberFormatter.ToSpeedMps(windSpeed)})<sup>2</sup> · {NumberFormatter.Format(dragCoefficient, 2)} · {NumberFormatter.ToAreaM2(surfaceArea, true)}");
        }

        internal HtmlFormulaBuilder DragEquation_Result(in Force force)
        {
            return Append($"{Symbol.Fw} = {NumberFormatter.ToForceN(force)}");
        }

        internal HtmlFormulaBuilder M_wind()
        {
            return Append($"<i>M</i>{ToSub("wind")} = {Symbol.r} · {Symbol.Fw}");
        }

        internal HtmlFormulaBuilder M_wind(UnitsNet.Force windForce, UnitsNet.Length armLength)
        {
            // The arm length is formatted with the height formatter, in metres with two decimals.
            return Append($"<i>M</i>{ToSub("wind")} = {NumberFormatter.ToHeightM(armLength)} · {NumberFormatter.ToForceN(windForce)}");
        }

        internal HtmlFormulaBuilder M_wind_Result(in Torque windTorque)
        {
            return Append($"<i>M</i>{ToSub("wind")} = {NumberFormatter.ToTorqueNm(windTorque)}");
        }

        /// <summary>
        /// Appends the text unchanged, so any markup in it passes straight into the output.
        /// </summary>
        internal HtmlFormulaBuilder Raw(string rawText)
        {
            return Append(rawText);
        }

        /// <summary>
        /// Eight spaces used to indent equations.
        /// </summary>
        internal static readonly string equationPadding = new string(' ', 8);
        internal HtmlFormulaBuilder EquationPadding()
        {       
            return Append(equationPadding);
        }

        internal HtmlFormulaBuilder EN_Section(int s1, int s2)
        {
            // Invariant formatting keeps the section numbers free of culture-specific formatting.
            return Append(FormattableString.Invariant($"<i>EN1991-1-4 Sections {s1} and {s2}</i>"));
        }

        internal HtmlFormulaBuilder Header(string key, string stripName, string category = null)
        {
            // A category argument overrides the builder's default for this lookup only. The title
            // is bolded at font size 14 and followed by the strip name.
            string title = translations[category ?? this.translationCategory, key, true];
            return Append(FormattableString.Invariant($"<b><font size=\"{14}\">{title} {stripName}</font></b>"));
        }

        internal HtmlFormulaBuilder Title(string key, string stripName, string category = null)
        {            
            string titleUnderlined = translations[category ?? this.translationCategory, key, true];
            // The word for "Part" always comes from the "CalculationsTab" category, whatever
            // category was passed. The line therefore reads title (Part name), underlined and
            // italic at size 13.
            string partWord = translations["CalculationsTab", "Part", true];
            return RawTitle(titleUnderlined + " (" + partWord + " " + stripName + ")");
        }

        internal HtmlFormulaBuilder RawTitle(string rawTitle)
        {
            return Append(FormattableString.Invariant($"<u><i><font size=\"{13}\">{rawTitle}</font></i></u>"));
        }

        internal HtmlFormulaBuilder Translation(string key, string num1 = null, string num2 = null, string chapter = null, string value1 = null, string value2 = null, string value3 = null, string category = null)
        {
            // Placeholders are filled in a fixed order: SYMBOL_ tokens first, then CHAPTER, VALUE1
            // to VALUE3, NUM1 and NUM2. Because symbols go first, caller values are never scanned
            // for SYMBOL_ tokens. Text inserted by an earlier step can still be matched by a later
            // placeholder, for example a value1 containing NUM1. A null or empty argument leaves
            // its placeholder untouched.
            string str = translations[category ?? this.translationCategory, key, true];
            str = ReplaceSymbols(str);

            if (!string.IsNullOrEmpty(chapter))
                str = ReplaceChapter(str, chapter);

            if (!string.IsNullOrEmpty(value1))
                str = Replace(str, "VALUE1", value1, false);

            if (!string.IsNullOrEmpty(value2))
                str = Replace(str, "VALUE2", value2, false);

            if (!string.IsNullOrEmpty(value3))
                str = Replace(str, "VALUE3", value3, false);

            if (!string.IsNullOrEmpty(num1))
                str = Replace(str, "NUM1", num1, false);

            if (!string.IsNullOrEmpty(num2))
                str = Replace(str, "NUM2", num2, false);

            return Append(str);
        }

        /// <summary>
        /// Tokens are matched case-insensitively, so each longer token must be replaced before any
        /// shorter token that is its prefix. That means SYMBOL_Z02 before SYMBOL_Z0 before
        /// SYMBOL_Z, SYMBOL_VmZ and SYMBOL_Vb before SYMBOL_V, SYMBOL_RHO before SYMBOL_r, and
        /// SYMBOL_ALPHA and SYMBOL_Aref before SYMBOL_A. Reordering them would leave stray letters,
        /// such as SYMBOL_Z0 becoming the z symbol followed by "0".
        /// </summary>
        private static string ReplaceSymbols(string str)
        {
            str = Replace(str, "SYMBOL_Kr", Symbol.Kr, true);
            str = Replace(str, "SYMBOL_Kl", Symbol.Kl, true);
            str = Replace(str, "SYMBOL_Zmin", Symbol.Zmin, true);
            str = Replace(str, "SYMBOL_Zmax", Symbol.Zmax, true);
            str = Replace(str, "SYMBOL_Z02", Symbol.Z0_II, true);
            str = Replace(str, "SYMBOL_Z0", Symbol.Z0, true);
            str = Replace(str, "SYMBOL_Z", Symbol.Z, true);
            str = Replace(str, "SYMBOL_CsCd", Symbol.CsCd, true);
            str = Replace(str, "SYMBOL_CrZ", Symbol.CrZ, true);
            str = Replace(str, "SYMBOL_CoZ", Symbol.CoZ, true);
            str = Replace(str, "SYMBOL_Cf", Symbol.Cf, true);
            str = Replace(str, "SYMBOL_VmZ", Symbol.VmZ, true);
            str = Replace(str, "SYMBOL_Vb", Symbol.Vb, true);
            str = Replace(str, "SYMBOL_V", Symbol.V, true);
            str = Replace(str, "SYMBOL_IvZ", Symbol.IvZ, true);
            str = Replace(str, "SYMBOL_QpZ", Symbol.QpZ, true);
            str = Replace(str, "SYMBOL_RHO", Symbol.Rho, true);
            str = Replace(str, "SYMBOL_ALPHA", Symbol.Alpha, true);
            str = Replace(str, "SYMBOL_Aref", Symbol.Aref, true);
            str = Replace(str, "SYMBOL_r", Symbol.r, true);
            str = Replace(str, "SYMBOL_DBH", Symbol.DBH, true);
            str = Replace(str, "SYMBOL_Fw", Symbol.Fw, true);
            str = Replace(str, "SYMBOL_Fg", Symbol.Fg, true);
            str = Replace(str, "SYMBOL_u", Symbol.u, true);
            str = Replace(str, "SYMBOL_Cd", Symbol.Cd, true);
            str = Replace(str, "SYMBOL_A", Symbol.A, true);
            return str;
        }

        private string ReplaceChapter(string str, string chapterParams)
        {
            // For example, chapter "4.3.2" replaces CHAPTER with an italic "EN1991-1-4 §4.3.2".
            string standard = "<i>EN1991-1-4 §" + chapterParams + "</i>";
            str = Replace(str, "CHAPTER", standard, false);
            return str;
        }


        /// <summary>
        /// A null or empty input or search text returns the input unchanged. Case-sensitive mode
        /// uses string.Replace. Case-insensitive mode repeatedly finds the first match and splices
        /// in the replacement, treating null as empty.
        /// </summary>
        private static string Replace(string str, string find, string replace, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            if (string.IsNullOrEmpty(find))
                return str;

            if (!ignoreCase)
                return str.Replace(find, replace);

            string copy = str;
            // The search restarts at index 0 after each splice, so the loop ends only if the
            // replacement does not itself contain the search text. None of the symbol snippets
            // contain "SYMBOL_".
            while (true)
            {                
                int ind = copy.IndexOf(find, StringComparison.OrdinalIgnoreCase);
                if (ind == -1)
                    break;
                
                copy = copy.Remove(ind, find.Length).Insert(ind, (replace ?? string.Empty));                
            }
            return copy;
        }

        /// <summary>
        /// Splits on any whitespace, dropping empty entries, and requires exactly two parts. For
        /// example, "4.3 4.4" yields "4.3" and "4.4", while "4.3" or "4.3 4.4 4.5" throws
        /// ArgumentException.
        /// </summary>
        private static void ParseNumbers(string str, out string num1, out string num2)
        {
            if (string.IsNullOrEmpty(str))
                throw new ArgumentException("Null or empty string!");

            string[] split = str.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 2)
                throw new ArgumentException("Invalid number of whitespaces!");

            num1 = split[0];
            num2 = split[1];
        }

        public override string ToString()
        {
            return sb.ToString();
        }

        public string ToRTF(float fontSizeScaleFactor)
        {
            // The accumulated HTML is handed to RtfBuilder after its font size scale factor has
            // been set.
            string html = ToString();
            RtfBuilder rb = new RtfBuilder();
            rb.FontSizeScaleFactor = fontSizeScaleFactor;
            rb.AppendHtml(html);
            return rb.ToString();
        }

    }
}
