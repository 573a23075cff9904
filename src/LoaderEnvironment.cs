/*
 * Builds culture-specific business object models from a list of assemblies and hands out rule
 * parsers bound to those models and the shared rule model. A model for a culture is built on first
 * request and cached, so every parser for that culture shares one model. Building merges each
 * assembly's own model into the culture's model, records which assembly model each type came from,
 * and brings in localized resources or the glossary. The current culture is fixed to en-US.
 */
using System.Globalization;
using System.Reflection;
using ILOG.Rules.BusinessModel;
using ILOG.Rules.Model;
using ILOG.Rules.Parser;
using ILOG.Rules.Vocabulary;
using ILOG.Rules.Xml;
using System;
using System.Collections.Generic;
using System.Resources;

namespace ILOG.Rules.Tools.RuleSetCompiler {
	class LoaderEnvironment : ILoaderEnvironment, IDisposable {

		private readonly RuleModel _ruleModel;

		private readonly RuleParserProvider _parserProvider;
		/// <summary>
		/// Cache of built models, one per culture, filled only by GetLocalizedModel.
		/// </summary>
		private Dictionary<CultureInfo, BomModel> _models;

		private List<Assembly> _assemblies;

		public LoaderEnvironment(RuleModel ruleModel, List<Assembly> assemblies) {
			_ruleModel = ruleModel;
			_parserProvider = new RuleParserProvider();
			_models = new Dictionary<CultureInfo, BomModel>();
			_assemblies = assemblies;
		}

		#region ILoaderEnvironment Members

		public RuleParserProvider ParserProvider {
			get {
				return _parserProvider;
			}
		}

		#endregion

		#region IDisposable Members

		public void Dispose() {
		}

		#endregion

		#region ILoaderEnvironment Members

		public CultureInfo CurrentCulture {
			get {
				// Returns en-US regardless of the thread's culture, so the default model and
				// parser are always the en-US ones.
				return CultureInfo.GetCultureInfo("en-US");
			}
		}

		public BomModel BusinessObjectModel {
			get {
				return GetLocalizedModel(CurrentCulture);
			}
		}

		public RuleParser RuleParser {
			get {
				return GetRuleParser(CurrentCulture, "ILOG/Rules/Brl/Bal60/bal");
			}
		}

		public RuleParser GetRuleParser(CultureInfo culture, string definition) {
			return _parserProvider.GetParser(GetLocalizedModel(culture), _ruleModel, culture, definition);
		}

		public RuleModel RuleModel {
			get {
				return _ruleModel;
			}
		}

		#endregion

		private BomModel GetLocalizedModel(CultureInfo culture) {
			BomModel result;
			// A cache hit returns the same instance, so a culture's model is built once per
			// environment.
			if (_models.TryGetValue(culture, out result)) {
				return result;
			}
			result = new BomModel();
			_models[culture] = result;
			BuildModel(result, culture);
			return result;

		}

		private void BuildModel(BomModel model, CultureInfo culture) {
			// Clear empties the model first, and BeginUpdate/EndUpdate bracket every merge and the
			// boot vocabulary import as one update.
			model.BeginUpdate();
			model.Clear();
			foreach (Assembly a in _assemblies) {
				BomModel source = new BomModel();
				source.LoadModel(a);
				MergeModel(source, model, culture, a);
			}
			// LCID 1033 is en-US; boot vocabulary is imported only for cultures other than it and
			// the invariant culture, and a null culture skips it.
			if (culture != null && culture.LCID != CultureInfo.InvariantCulture.LCID && culture.LCID != 1033) {
				BomUtilities.ImportBootVocabulary(model, culture);
			}
			model.EndUpdate();
		}

		private static void MergeModel(BomModel sourceModel, BomModel targetModel, CultureInfo culture, Assembly assembly) {
			targetModel.MergeModel(sourceModel);
			// Each non-external class or interface that this assembly's model also defines is
			// tagged with that model; a type defined by several assemblies ends up tagged with the
			// last one merged.
			foreach (BomType type in targetModel.SelectMembers(BomMemberTypes.Class | BomMemberTypes.Interface)) {
				if (!type.IsExternal) {
					BomType source = sourceModel.FindType(type.FullName);
					if (source != null) {
						type.SetPropertyData("SourceModel", sourceModel);
					}
				}
			}
			if (sourceModel.Localizable) {
				IDictionary<string, string> resources = BomResourceHelper.ExportResources(sourceModel, culture, false);
				BomResourceHelper.ImportResources(targetModel, resources, false);
				ResourceManager rm = new ResourceManager("Glossary", assembly);
				// A failure while loading the assembly's "Glossary" resources is silently ignored,
				// and the resource manager is released either way.
				try {
					GlossaryHelper.LoadResources(targetModel.Glossary, rm, culture);
				}
				catch {
				}
				finally {
					rm.ReleaseAllResources();
				}
			}
			else {
				GlossaryHelper.MergeGlossary(sourceModel.Glossary, targetModel.Glossary);
			}
		}
	}
}
