#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;
using System.Windows.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;
using Debug = System.Diagnostics.Debug;

#endregion

namespace ZALVIRIO.Semantic
{
	public class EntityRefList
	{
		public List<EntityRef> EntityReferences { get; set; }

		public EntityRefList()
		{
			this.EntityReferences = new List<EntityRef>();
		}

		public EntityRef Add(Entity entity)
		{
			EntityRef ret = null;
			// Add returns null in each case where nothing is stored: a null entity, an empty model
			// context id, a null list, or an existing reference with both the same entity id and
			// the same model id, so callers cannot tell a duplicate from invalid input.
			if (entity != null && !String.IsNullOrEmpty(entity.ModelContext.Id))
			{
				if (EntityReferences != null)
				{
					if (EntityReferences.Where(e => e.EntityId == entity.Id).Where(e => e.ModelId == entity.ModelContext.Id).FirstOrDefault() == null)
					{
						ret = new EntityRef();
						ret.ModelId = entity.ModelContext.Id;
						ret.EntityId = entity.Id;
						EntityReferences.Add(ret);
					}
				}
			}

			return ret;
		}


		internal bool Remove(Entity entityToRemove)
		{
			if (EntityReferences != null)
			{
				if (EntityReferences.Count > 0)
				{
					// Matching here uses only the entity id and ignores the model id, so when
					// several references share an entity id the first one in list order is removed
					// and the rest stay.
					var entityRef = EntityReferences.Where(e => e.EntityId == entityToRemove.Id).FirstOrDefault();

					if (entityRef != null)
					{
						EntityReferences.Remove(entityRef);
						return true;
					}
				}
			}

			return false;
		}

	}


}
