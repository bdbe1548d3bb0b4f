/*
 * Searches the models held by the static SIM for live person entities whose title equals a given
 * name, ignoring case. Matches are split into those from models that are not app spaces and those
 * from app-space models. SIM must be assigned before any lookup, and BasicProcessor.Initialize
 * does this. The method returns true when either group holds a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IEntity = ZALVIRIO.Core.IEntity;
using IModel = ZALVIRIO.Core.IModel;
using ISystemInformationModel = ZALVIRIO.Core.ISystemInformationModel;

namespace ZALVIRIO.Semantic.Entities.Extraction
{
    public static class PersonExtractor
    {
        /// <summary>
        /// Shared by all callers; while it is null or its RootModel is null, every lookup finds
        /// nothing and returns false.
        /// </summary>
        public static ISystemInformationModel SIM { get; set; }
        /// <summary>
        /// Both out lists are created afresh on each call, so any lists the caller built beforehand
        /// are replaced, and on a false result both are empty.
        /// </summary>
        public static bool TryResolvePersonName (string fullName, out List<IEntity> foundUserAddedPeople, out List<IEntity> foundAppBasedPeople) {

            foundUserAddedPeople = new List<IEntity>();
            foundAppBasedPeople = new List<IEntity>();

            if (SIM?.RootModel != null) {
                var models = SIM.Models.Where(m => m.IsAppSpace == false);
                foreach (var model in models.ToList()) {
                    List<IEntity> people = model.Entities.Where(e => e.IsLive).Where(e => e.Kind == "DalviRia.Kinds.People.Person").ToList();
                    if (people.Count > 0) {
                        // Both sides are lowercased with the invariant culture, so "jane doe"
                        // matches a title of "Jane Doe"; every match is kept, and the caller
                        // decides what to do with several.
                        foundUserAddedPeople.AddRange(people.Where(p => p.Title.ToLowerInvariant() == fullName.ToLowerInvariant()).ToList());
                    }
                }

                var appModels = SIM.Models.Where(m => m.IsAppSpace == true);
               
                foreach (var model in appModels.ToList()) {
                    List<IEntity> appPeople = model.Entities.Where(e => e.IsLive).Where(e => e.Kind == "DalviRia.Kinds.People.Person").ToList();
                    if (appPeople.Count > 0) {
                        foundAppBasedPeople.AddRange(appPeople.Where(p => p.Title.ToLowerInvariant() == fullName.ToLowerInvariant()).ToList());
                    }
                }

                // True when either list holds at least one match, e.g. 0 user-added plus 2
                // app-based is a success.
                if (foundAppBasedPeople.Count + foundUserAddedPeople.Count > 0) { 
                    return true;
                }               
            }

            return false;
        }
    }
}
