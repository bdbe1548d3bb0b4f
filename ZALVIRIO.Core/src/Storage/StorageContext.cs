/*
 * Keeps a spatio-temporal octree index of storage record keys and uses it to decide which records
 * the storage provider must load. Load builds the octree, and AddStorageRecordKeyToIndex then
 * fills it, so Load has to run first. UpdateModelWithItemsFromViewbox queries the octree at the
 * current Ticks value and loads only the newest record per id whose time has changed since the
 * last load, tracked in two dictionaries. InitIndex either starts a periodic timer, whose ticks
 * advance Ticks and repeat that update, or runs it once. Entity saving, purging and JSON loading
 * pass straight through to the provider or the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using SAL.Flatbed;
using ZALVIRIO.Constants;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;

namespace ZALVIRIO.Storage
{
    public class StorageContext : BasePropertyChanged, IStorageContext
    {
		private BoundsOctree<SpatioTemporalTuple> Octree;
        
        private bool _isSyncedWithUtcNow;
        private System.Windows.Threading.FixedStepDispatcherTimer _timer;
        private double _ticks;

		public List<IUserAction> GetActivityHistory(string entityId)
		{
			List<IUserAction> activity = new List<IUserAction>();
			// Records are kept only when they match the id, carry a semantic action and have a set
			// modification time, and they are ordered oldest first; with no match the returned
			// list is empty.
			List<SpatioTemporalTuple> ais = Octree.AllItems
				.Where(ai => ai.Id == entityId).Where(ai => ai.SemanticAction != SemanticActionKinds.None).Where(ai => ai.LastModifiedTime != DateTime.MinValue).OrderBy(ai => ai.LastModifiedTime)
				.ToList();
			if (ais.Count > 0)
			{
				foreach (var spatioTemporalTuple in ais)
				{
					UserAction ua = new UserAction();
					// Each entry takes its UID from the parent folder of its own record.
					DirectoryInfo parent = Directory.GetParent(spatioTemporalTuple.StorageRecordKey);
					ua.UID = parent.Name;
					ua.LastModifiedTime = spatioTemporalTuple.LastModifiedTime;
					ua.SemanticAction = spatioTemporalTuple.SemanticAction;
					ua.StorageRecordKey = spatioTemporalTuple.StorageRecordKey;
					activity.Add(ua);
				}
			}
			return activity;
		}

		public IEntity GetEntityStorageRecordAt(IUserAction activityWithPreviousCluster)
		{
			return StorageProvider.LoadEntityByKey(activityWithPreviousCluster.StorageRecordKey);
		}

		/// <summary>
		/// Both maps are keyed by storage record key and hold the modification time last sent to
		/// the provider, so unchanged records are not loaded again.
		/// </summary>
		private Dictionary<string, DateTime> LoadedLists = new();
		private Dictionary<string, DateTime> LoadedEntities = new();
		


		public StorageContext(IStorageProvider storageProvider, IModel model)
        {
	        // Only the provider is checked; the provider's Context is pointed back at this
	        // instance, so the two refer to each other.
	        if(storageProvider==null) throw new NotSupportedException("null is not a supported Storage Provider");
            Model = model;
            StorageProvider = storageProvider;
            StorageProvider.Context = this;
        }

        public IStorageProvider StorageProvider { get; set; }
        public IModel Model { get; set; }

        public void Close()
        {
            StorageProvider.Close();
        }

        public bool Load()
        {
            if (StorageProvider == null) return false;
            else
            {
                
                Model.DTLastSave = DateTime.UtcNow;

				Bounds area3D = SpatioTemporalConstants.DefaultArea3D;
				var center = area3D.Center;
				float size =(float)area3D.Max.Z;
				// The octree is built afresh on every Load, which drops any records indexed before
				// the call.
				this.Octree = new BoundsOctree<SpatioTemporalTuple>(size, center, 100, 1.25f);
				this.Octree.DefaultArea = area3D;

                return StorageProvider.Load();
            }

        }

        public void AddStorageRecordKeyToIndex(string recordKey, StorageRecordKinds recordKind)
        {
	        GenerateSpatioTemporalTupleAndBounds(recordKey, out var bounds, out var spatioTemporalTuple);
	        
	        // Application-source records are not marked as lists, so
	        // UpdateModelWithItemsFromViewbox groups them with entities; catalogs go into the list
	        // group.
	        switch(recordKind)
	        {
		        case StorageRecordKinds.ApplicationSource:
			        spatioTemporalTuple.IsAppSourceBoundList = true;
			        break;
		        case StorageRecordKinds.ModelCatalog:
			        spatioTemporalTuple.IsList = true;
			        break;
		        case StorageRecordKinds.ModelEntity:

			        break;
	        }
            
			Octree.Add(spatioTemporalTuple, bounds);
		}

        private static void GenerateSpatioTemporalTupleAndBounds(string storageRecordKey, out Bounds bounds, out SpatioTemporalTuple tuple)
        {
            var id = StorageHelper.GetIdFromStorageRecordKey(storageRecordKey);
            var semanticAction = StorageHelper.GetSemanticActionFromStorageRecordKey(storageRecordKey);
            bounds = ConstructBoundsFromStorageRecordKey(storageRecordKey);
            tuple = new SpatioTemporalTuple(storageRecordKey, bounds);
            tuple.Id = id;
            tuple.SemanticAction = semanticAction;
        }

        public bool AddEntity(string entityJson, bool enableNotifications)
        {
			return Model.LoadEntityJson(entityJson, enableNotifications);
        }


		public IEntity LoadEntity(string entityJson)
		{
			var entity = Model.LoadEntityJson(entityJson);
			return entity;
		}

		public void SaveEntity(IEntity entity, SemanticActionKinds semanticAction, bool force)
        {
	        StorageProvider.SaveEntity(entity, semanticAction, force);
        }

        public void Purge(IEntity entity, string dataFile)
        {
	        StorageProvider.Purge(entity, dataFile);
        }



		private void InitializeTimer(int seconds)
		{
			TimeSpan intervalTimeSpan = new TimeSpan(0, 0, 0, seconds, 0);
			this._timer = new System.Windows.Threading.FixedStepDispatcherTimer(intervalTimeSpan);
			this._timer.Tick += _timer_Tick;
			//This sets it when everything is started.
			IsSyncedWithUtcNow = true;
		}

		private void _timer_Tick(object sender, EventArgs e)
		{
			// Ticks moves to the current UTC time before the update, so each tick queries the
			// octree at a later time slice.
			this.SetProperty((double)DateTime.UtcNow.Ticks, ref _ticks, "Ticks");
			Log.Info($"StorageContext for model \"{Model.Title}\" got new timer tick.");
			UpdateModelWithItemsFromViewbox();
		}
		public bool IsSyncedWithUtcNow
		{
			get
			{
				return _isSyncedWithUtcNow;
			}
			set
			{
				// Setting this to true stamps the current time, starts the timer when there is one
				// (InitializeTimer makes it) and refreshes the model at once.
				if (value == true)
				{
					SetProperty((double)DateTime.UtcNow.Ticks, ref _ticks, "Ticks");
					_isSyncedWithUtcNow = true;
					_timer?.Start();
					UpdateModelWithItemsFromViewbox();
				}
				else
				{
					_isSyncedWithUtcNow = false;
					_timer?.Stop();
				}

			}
		}

		public void UpdateModelWithItemsFromViewbox()
		{
			Rect viewbox = Octree.DefaultArea.ToRect();
			Rect3D rect3D = viewbox.ToRect3D(_ticks);
			Bounds viewboxConstraint = rect3D.ToBounds();
			// Records whose bounds intersect the viewbox at the current Ticks are collected; per
			// id only the one with the latest LastModifiedTime is kept, separately for lists and
			// non-lists. For example, two list records for one id modified at t1 and t2 yield only
			// the t2 record, which is then skipped if LoadedLists already holds t2 for its key.
			List<SpatioTemporalTuple> FourDVisibleItems = Octree.GetColliding(viewboxConstraint).ToList();

			IEnumerable<SpatioTemporalTuple> LoadableLists = FourDVisibleItems.Where(list => list.IsList).GroupBy(list => list.Id)
				.Select(listGroup => listGroup.MaxBy(l => l.LastModifiedTime));
			IEnumerable<SpatioTemporalTuple> LoadableEntities = FourDVisibleItems.Where(entity => !entity.IsList).GroupBy(entity => entity.Id).Select(entityGroup => entityGroup.MaxBy(e => e.LastModifiedTime));
			List<SpatioTemporalTuple> lists = LoadableLists.ToList();
			List<SpatioTemporalTuple> entities = LoadableEntities.ToList();
			List<SpatioTemporalTuple> ListsToLoad = new();
			List<SpatioTemporalTuple> EntitiesToLoad = new();

			foreach (var list in lists)
			{
				if(LoadedLists.ContainsKey(list.StorageRecordKey))
				{
					DateTime updateTime = LoadedLists[list.StorageRecordKey];
					if(updateTime == list.LastModifiedTime)
					{
						continue;
					}
					else
					{
						LoadedLists[list.StorageRecordKey] = list.LastModifiedTime;
					}
				}
				else
				{
					LoadedLists.Add(list.StorageRecordKey, list.LastModifiedTime);
				}
				ListsToLoad.Add(list);
			}

			foreach (var entity in entities)
			{
				if (LoadedEntities.ContainsKey(entity.StorageRecordKey))
				{
					DateTime updateTime = LoadedEntities[entity.StorageRecordKey];
					if (updateTime == entity.LastModifiedTime)
					{
						continue;
					}
					else
					{
						LoadedEntities[entity.StorageRecordKey] = entity.LastModifiedTime;
					}
				}
				else
				{
					LoadedEntities.Add(entity.StorageRecordKey, entity.LastModifiedTime);
				}
				EntitiesToLoad.Add(entity);
			}

			List<string> ListsToLoadKeys = new List<string>(ListsToLoad.Select(l => l.StorageRecordKey));
			List<string> EntitiesToLoadKeys = new List<string>(EntitiesToLoad.Select(e => e.StorageRecordKey));

			// Lists are handed to the provider before entities, and both calls happen even when a
			// key list is empty.
			StorageProvider.LoadEntitiesByKeys(ListsToLoadKeys);
			StorageProvider.LoadEntitiesByKeys(EntitiesToLoadKeys);
		}

        private static Bounds ConstructBoundsFromStorageRecordKey(string recordKey)
        {
	        var area2D = recordKey.GetBoundsFromStorageRecordKey();
			DateTime dateTimeChanged = recordKey.GetChangeDateFromStorageRecordKey();
			// With change time t and top Z value M, the depth is M - t and the Z center is t + (M
			// - t) / 2, because DateTime.MinValue.Ticks is zero. For t = 100 and M = 1000 that
			// gives a depth of 900 and a center of 550, so a box built from that center and size
			// runs from 100 to 1000. The record spans from its change time up to the top of the
			// time axis.
			var entireVolume = SpatioTemporalConstants.DefaultArea3D.Max.Z - dateTimeChanged.Ticks;

			var area3DOffset = dateTimeChanged.Ticks - DateTime.MinValue.Ticks + (entireVolume / 2d);
			var X = area2D.Width;
			var Y = area2D.Height;
			var x = area2D.Left;
			var y = area2D.Top;

			// The 2D rectangle's Left and Top become the X and Y center values, and its Width and
			// Height become the X and Y sizes.
			var center3D = new Point3D(x, y, area3DOffset);
			var center3DVector = (Vector3D)center3D;
			var size3D = new Size3D(X, Y, entireVolume);
			var size3DVector = (Vector3D)size3D;

			var bounds = new Bounds(center3DVector, size3DVector, true);
			return bounds;

		}

		public void InitIndex()
		{
			int seconds = 60;
			// With change history on, InitializeTimer sets IsSyncedWithUtcNow, which starts the
			// timer and runs one update at once. After that an update runs every 60 seconds.
			// Otherwise a single update runs at the current time and no timer is created.
			if (this.Model.SIM.ConfigurationSettings.SaveChangesHistory)
			{
				InitializeTimer(seconds);
			}
			else
			{
				this.SetProperty((double)DateTime.UtcNow.Ticks, ref _ticks, "Ticks");
				UpdateModelWithItemsFromViewbox();
			}
		}
	}
}
