/*
 * Chooses the WPF data template for each Entity item that an items control displays.
 * SelectTemplate turns the entity's liveness and Kind into a template key: a fixed key shared by
 * many built-in kinds, the Kind itself when an app definition supplies a template, or a fallback
 * key. Cached then resolves that key, first against the app entity kind definitions and then as a
 * resource found from the container, and stores the result per key in one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows
{
	using System.Linq;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;

	using ZALVIRIO;
	using ZALVIRIO.Apps.Graph;
	using ZALVIRIO.Apps.Graph.Schemas;
	using System.Windows.Controls.Dialogs;
	using ZALVIRIO.Core.Apps;
	using ZALVIRIO.Core;

	public class EntityViewDataTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Set by the constructor, so it holds the most recently constructed selector.
		/// </summary>
		public static EntityViewDataTemplateSelector Instance { get; internal set; } = default;

		public EntityViewDataTemplateSelector()
		{
			this.NameToDataTemplate = new Dictionary<string, DataTemplate>();
			EntityViewDataTemplateSelector.Instance = this;
		}

		/// <summary>
		/// Resolves a key to a template and stores it so later calls skip the lookup. App kind
		/// definitions win over a resource with the same name; a matching definition's Template is
		/// cast directly to DataTemplate.
		/// </summary>
		private DataTemplate Cached(FrameworkElement element, string name)
		{
			DataTemplate result = null;
			if (this.NameToDataTemplate.ContainsKey(name))
			{
				result = NameToDataTemplate[name];
			}
			else
			{
				var kinds = ZALVIRIO.Core.Apps.AppManager.Instance.AppEntityKindDefinitions.Where(ek => ek.Kind == name).ToList();
				if (kinds.Count > 0)
				{
					var firstKind = kinds.FirstOrDefault();
					result = (DataTemplate)firstKind.Template;
					this.NameToDataTemplate.Add(firstKind.Kind, result);
				}
				else
				{
					try
					{
						// FindResource searches up the tree from the container. A resource under
						// that key that is not a DataTemplate yields null, and that null is
						// cached.
						result = element.FindResource(name) as DataTemplate;
						this.NameToDataTemplate.Add(name, result);
					}
					catch (ResourceReferenceKeyNotFoundException ex)
					{
						ZALVIRIO.Log.Exception("No template found with the given name for ", ex);
					}
				}
			}
			return result;
		}

		private Dictionary<string, DataTemplate> NameToDataTemplate = null;

		/// <summary>
		/// Returns null, which leaves WPF's default presentation in place, when the container is
		/// not a FrameworkElement or the item is not an Entity.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			var element = container as FrameworkElement;
			if (element != null && item != null && item is ZALVIRIO.Core.Entity)
			{
				var entityView = (ZALVIRIO.Core.Entity)item;
				var key = string.Empty;

				// Any value other than true selects the deadOrInvisibleEntity template, whatever
				// the kind.
				if (entityView.IsLive == true)
				{
					switch (entityView.Kind)
					{
						case "DalviRia.Kinds.File": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.WebPage": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Communications.Email": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Calendar.Appointment": key = "CalendarEventEntity"; break;
						case "DalviRia.Kinds.Calendar.Meeting": key = "CalendarEventEntity"; break;
						case "DalviRia.Kinds.Topic": key = "TopicEntity"; break;
						case "DalviRia.Kinds.Space": key = "SpaceEntity"; break;
						case "DalviRia.Kinds.UserIdentificator": key = "UserIdentificatorEntity"; break;
						case "DalviRia.Kinds.List": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Documents.Document": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Media.Picture": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Media.Video": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Media.Music": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Media.Video.RecordedTV": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.People.Person": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Media.Music.MusicalPlaylist": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Organization": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.People.Group": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Communications.Call": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Documents.Article": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Documents.Book": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Communications.InstantMessage": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Media.Video.Movie": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Link": key = "FileBackingEntity"; break;
						case "DalviRia.Kinds.Views.GraphView": key = "FileBackingEntity"; break;
						// For a kind not listed above, the first app definition with exactly this
						// Kind decides. If it has a Template, the Kind string becomes the key, and
						// Cached resolves it through that same definition. A kind with no
						// definition, or with a null Template, gets FileBackingEntity.
						default:
							{
								var kinds = ZALVIRIO.Core.Apps.AppManager.Instance.AppEntityKindDefinitions.Where(ek => ek.Kind == entityView.Kind).ToList();
								if (kinds.Count > 0)
								{
									var firstKind = kinds.First();
									if (firstKind.Template != null)
									{
										key = entityView.Kind;
									}
									else
									{
										key = "FileBackingEntity";
									}
								}
								else
								{
									key = "FileBackingEntity";
								}
								break;
							}
					}
				}
				else
				{
					key = "deadOrInvisibleEntity";
				}

				if (string.IsNullOrEmpty(key) == false)
				{
					var result = Cached(element, key);
					return result;
				}
			}
			return null;
		}
	}
}
