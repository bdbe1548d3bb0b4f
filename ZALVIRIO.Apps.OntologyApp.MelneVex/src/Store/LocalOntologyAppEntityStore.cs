/*
 * Binds the Ontology app to its own ZSpace model inside the system information model, creating one
 * keyed by the app id and saving it when none exists. RefreshKinds fills the observable Kinds list
 * from the global ontology graph's kind index. GetOrCreateEntityFromOntologyAppEntity looks in
 * that app space for an entity whose Uri equals a kind's ShortName. When none is found, it creates
 * one through CreateEntity and saves it. IsInitialized tells whether the constructor set SIM,
 * AppSpace and Kinds, which stay null when the sim or its root model is null.
 */
using ZALVIRIO.Core;
using ZALVIRIO.Collections.ObjectModel;
using ZALVIRIO.Semantic.Ontology;
using ZALVIRIO.Semantic.Core;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace ZALVIRIO.Apps.OntologyApp.Store
{
	public class LocalOntologyAppEntityStore
	{
		public ISystemInformationModel SIM { get; internal set; }
		public bool IsInitialized { get; internal set; }

		public IModel AppSpace { get; internal set; }
		public Dispatcher Dispatcher { get; private set; }
		public RangeObservableCollection<TreeNode<Kind>> Kinds { get; internal set; }

		bool _locked;

		public LocalOntologyAppEntityStore(OntologyMelneVex app, ISystemInformationModel sim)
		{
			// A null sim or root model returns without throwing and leaves every member unset, so
			// later calls that touch Kinds or AppSpace would fail.
			if (sim == null) return;
			if (sim.RootModel == null) return;

			SIM = sim;
			Dispatcher = sim.Dispatcher;

			// The app space is matched by comparing the space entity's Uri with the app id; if
			// several match, the first one is used.
			var items = SIM.Models.Where(m=>m.ModelKind == ZALVIRIO.Core.ModelKind.ZSpace && m.SpaceEntity.Uri == app.Id.ToString()).ToList();

			IModel localOntologyAppItem = null;
			if (items.Count > 0)
			{
				localOntologyAppItem = items.FirstOrDefault();
			}
			else
			{
				//Create default or load.
				var entity = SIM.CreateSpaceEntity(app.Title, app.Id.ToString(), ZALVIRIO.Core.ModelKind.ZSpace, app.Id.ToString());
				entity.InitProps().AddTo(SIM.RootModel);
				// The new space entity is added to the root model and saved before the model is
				// created and loaded from it.
				SIM.RootModel.Save(false);

				localOntologyAppItem = SIM.CreateAndLoadNewModel(entity);

				if (localOntologyAppItem == null)
				{
					IsInitialized = false;
					throw new Exception("System Information Model failed to create App Space for Ontology app.");
				}

			}

			AppSpace = localOntologyAppItem;

			Kinds = new RangeObservableCollection<TreeNode<Kind>>();

			IsInitialized = true;

		}

		public void RefreshKinds(bool showOnlyKind = false)
		{
			Kinds.Clear();
			
			var kind = SystemInformationModel.Instance.OntologyGraph.KindsIndex.Where(k => k.Key.ShortName == "DalviRia.Kinds.Kind").FirstOrDefault();
			// The Kinds.Kind node is always placed first, so with showOnlyKind set it is the only
			// entry.
			Kinds.Add(kind.Value);

			if (!showOnlyKind)
			{
				// Flattens the nodes of every index entry, then drops hidden, abstract and
				// data-organizational kinds as well as AbstractKind itself.
				var items = SystemInformationModel.Instance.OntologyGraph.KindsIndex.Values.SelectMany(k => k.Nodes).ToList().Where(k => !k.Value.IsHidden).Where(k => !k.Value.IsAbstract && !k.Value.IsDataOrganizationalType && k.Value.ShortName != "DalviRia.Kinds.AbstractKind").ToList();
				Kinds.AddRange(items);
			}
		}

		internal async Task<Tuple<bool,IEntity>> GetOrCreateEntityFromOntologyAppEntity(TreeNode<Kind> kindItem)
		{
			var result = new Tuple<bool, IEntity>(false, null);

			var kind = kindItem?.Value;
			// Returns (false, null) when the node, its kind or the kind's ShortName is missing.
			if (kind == null || string.IsNullOrEmpty(kind.ShortName)) return result;

			IEntity extractedEntity = await GetEntity(kind);
	

			// GetEntity returns null when no entry matches, so a new entry is created.
			if (extractedEntity == null)
			{
				extractedEntity = CreateEntity(kind);
				// CreateEntity gives null for hidden or data-organizational kinds, and in that
				// case the result stays (false, null).
				if (extractedEntity == null) return result;

				extractedEntity.SaveChanges(SemanticActionKinds.Create | SemanticActionKinds.Write);

			}

			return new Tuple<bool, IEntity>(true, extractedEntity);
		}

		internal IEntity CreateEntity(Kind kind)
		{
			if (kind.IsHidden) return null;
			if (kind.IsDataOrganizationalType) return null;

			var entity = SIM.CreateEntity(AppSpace);
			entity.Kind = "DalviRia.Kinds.AbstractKind";
			// Stores the kind's ShortName in Uri, which is the key GetEntity matches on.
			entity.Uri = kind.ShortName;
			entity.Title = kind.DisplayNameSingular;
			entity.UIdOwner = CurrentModelContext.UID;
			entity.TLBirth = DateTime.UtcNow;
			entity.TLDeath = DateTime.MaxValue;
			entity.InitProps();

			// The entity is added to AppSpace on the UI thread.
			Platform.InvokeInUI(() =>
				{
					AppSpace.Add(entity);
				});

			return entity;
		}


		public async Task<IEntity> GetEntity(Kind kind)
		{
			var found = new List<IEntity>();
			// Searches a snapshot list taken from AppSpace.Entities rather than the live
			// collection.
			var copy = AppSpace.Entities.ToList();
			found = copy.Where(e => e.Uri == kind.ShortName).ToList();

			if (found.Count > 0)
			{
				IEntity localOntologyAppItem = found.FirstOrDefault();
				Log.Info("Found entity with the same ShortName:" + kind.ShortName);
				return localOntologyAppItem;
			}

			return null;
		}
		}
}
