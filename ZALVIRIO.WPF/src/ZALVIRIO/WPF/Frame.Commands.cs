using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Dialogs;
using System.Windows.Input;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Core;
using ZALVIRIO.Telemetry;
using InputType = System.Windows.Input.InputType;

namespace ZALVIRIO.WPF
{
    /// <summary>The Frame's commands on the selected entities and on the space.</summary>
    public partial class Frame
    {
        /// <summary>The entities a command works on: those of the open radial menu, else the selected ones.</summary>
        private List<IEntity> CommandTargets()
            => (MenuSelection != null && MenuSelection.Count > 0 ? MenuSelection : SelectedEntities ?? new List<IEntity>()).Where(e => e != null).ToList();

        public void DoEntityOpen(object sender, RoutedEventArgs e)
        {
            foreach (var entity in CommandTargets())
                DoEntityOpen(entity);
        }

        /// <summary>Opens the entity: a space is entered, anything else is opened the way its kind is opened.</summary>
        public void DoEntityOpen(IEntity entity)
        {
            if (entity == null)
                return;
            this.Telemetry(OperationKind.FollowLink, entity.Kind);
            if (entity.Kind == "DalviRia.Kinds.Space" || entity.Kind == "DalviRia.Kinds.AppSpace")
                DoNavigateToSpace(entity);
            else
                _SIM.EntityOpen(entity);
        }

        public void DoEntityOpen(object sender, RoutedEventArgs e, IEntity entity, bool navigateToEntity, bool selectEntity)
        {
            if (navigateToEntity)
                DoNavigateToEntity(entity);
            if (selectEntity)
                DoSelectEntity(entity);
            DoEntityOpen(entity);
        }

        public void DoEntityRename(object sender, RoutedEventArgs e)
        {
            var entity = CommandTargets().FirstOrDefault();
            DoMenuHide(sender, e);
            DoEntityRename(entity);
        }

        public void DoEntityRename(IEntity entity)
        {
            if (entity == null)
                return;
            var dialog = new EntityRenameDialog { Owner = ParentWindow, Value = entity.Title, Kind = KindConverter.GetKindDisplayNameSingular(entity) };
            if (dialog.ShowDialog().GetValueOrDefault() && !string.IsNullOrWhiteSpace(dialog.Value) && dialog.Value != entity.Title)
            {
                entity.Title = dialog.Value.Trim();
                entity.SaveChanges(SemanticActionKinds.Update);
            }
        }

        /// <summary>Binds the space bar to the preview of the selected file.</summary>
        private void InitializeQuickPreview()
        {
            lbCanvas.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Space && !(Keyboard.FocusedElement is TextBox))
                {
                    DoEntityPreview(s, null);
                    e.Handled = true;
                }
            };
        }

        /// <summary>Shows the selected file in the QuickLook previewer through its pipe; with no previewer running, nothing is shown.</summary>
        public void DoEntityPreview(object sender, RoutedEventArgs e)
        {
            var entity = CommandTargets().FirstOrDefault(t => t.IsFileBacked && File.Exists(t.FullPath));
            DoMenuHide(sender, e);
            if (entity == null)
                return;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    pipe.Connect(500);
                    using (var writer = new StreamWriter(pipe))
                        writer.WriteLine("QuickLook.App.PipeMessages.Toggle|" + entity.FullPath);
                }
            }
            catch (Exception exc) when (exc is TimeoutException || exc is IOException)
            {
                Log.Info("No previewer answers on {0}", PipeName);
            }
        }

        /// <summary>Takes the entities out of the space; with a sender, after the user confirms.</summary>
        public void DoEntityUnpin(object sender, RoutedEventArgs e)
        {
            var entities = CommandTargets();
            DoMenuHide(sender, e);
            if (entities.Count == 0)
                return;
            if (sender != null)
            {
                var dialog = new DeleteEntitiesDialog { Owner = ParentWindow, DataContext = entities };
                if (!dialog.ShowDialog().GetValueOrDefault())
                    return;
            }
            foreach (var entity in entities)
                entity.Unpin();
        }

        /// <summary>Ends the entities' life in the space, after the user confirms.</summary>
        public void DoEntityDelete(object sender, RoutedEventArgs e)
        {
            var entities = CommandTargets();
            DoMenuHide(sender, e);
            if (entities.Count == 0)
                return;
            if (MessageBox.Show("Delete " + (entities.Count == 1 ? "\"" + entities[0].Title + "\"" : entities.Count + " items") + "?", "DalviRia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            foreach (var entity in entities)
                entity.Delete();
        }

        public void DoEntityToggleRead(object sender, RoutedEventArgs e)
        {
            foreach (var entity in CommandTargets())
            {
                entity.UnreadStatus = !entity.UnreadStatus;
                entity.SaveChanges(SemanticActionKinds.Update);
            }
            DoMenuHide(sender, e);
        }

        /// <summary>Keeps the day and time the user wants to be reminded of the entity, as its "Reminder" property.</summary>
        public void DoEntityRemindAbout(object sender, RoutedEventArgs e)
        {
            var entity = CommandTargets().FirstOrDefault();
            DoMenuHide(sender, e);
            if (entity == null)
                return;
            var dialog = new AddReminderDialog { Owner = ParentWindow };
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            var when = dialog.Date.Date + dialog.Time.TimeOfDay;
            var reminder = entity.Properties.FirstOrDefault(p => p.Id == "Reminder");
            if (reminder == null)
                entity.Properties.Add(new Property { Id = "Reminder", Value = when, Confidence = 1, Weight = 1 });
            else
                reminder.Value = when;
            entity.SaveChanges(SemanticActionKinds.UpdateKeyDateInformation);
        }

        /// <summary>Shows the entity's details and properties in a window of their own, over the owner, else over the main window.</summary>
        public void DoEntityShowProperties(IEntity entity, Window owner = null)
        {
            entity = entity ?? CommandTargets().FirstOrDefault();
            DoMenuHide(this, null);
            if (entity == null)
                return;
            if (entity.ModelContext == Model)
                DoSelectEntity(entity);
            var window = new Window { Owner = owner ?? ParentWindow, Title = entity.Title, Width = 380, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new System.Windows.Controls.Panels.EntityDetailsPanel { ParentWindow = window };
            // The panel clears what it shows when it is loaded, so it is given the entity after that.
            panel.Loaded += (s, e) =>
            {
                panel.DataContext = new List<IEntity> { entity };
                panel.Expand();
            };
            window.Content = panel;
            window.Show();
        }

        internal void ShowEntitySemanticProperties(IEntity entity, Window owner) => DoEntityShowProperties(entity, owner);

        /// <summary>Lets the user pick the entity to link this one with, then the relationship.</summary>
        public void DoShowLinkWithOtherEntityDialog(IEntity entity, Window owner)
        {
            var picker = new EntityPickerDialog { Owner = owner ?? ParentWindow };
            if (picker.ShowDialog().GetValueOrDefault() && picker.SelectedEntity != null)
                LinkTwoItemsTogether(entity, picker.SelectedEntity);
        }

        /// <summary>Asks for the relationship between the two entities and links them by it.</summary>
        private void LinkTwoItemsTogether(IEntity source, IEntity target)
        {
            if (source == null || target == null)
                return;
            var dialog = new LinkWithOtherEntityDialog { Owner = ParentWindow, SourceEntity = source, TargetEntity = target };
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            if (dialog.SourceEntity.AddRelatedEntity(dialog.TargetEntity, dialog.Relation))
                dialog.SourceEntity.SaveChanges(SemanticActionKinds.UpdateRelationships);
            else
                MessageBox.Show("Sorry but I couldn't link these items with each other. Try again.", "DalviRia");
        }

        /// <summary>Deletes a list that an app's account fills, after the user confirms; its items stay in the space.</summary>
        private void DoAppSourceBoundListDelete(IEntity list)
        {
            if (MessageBox.Show("Delete the list \"" + list.Title + "\"? Its items stay in the space.", "DalviRia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            foreach (var entity in Model.Entities.Where(en => en.HoldingAppSourceBoundListId == list.Id).ToList())
                Model.TryRemoveEntityFromList(list, entity);
            Model.AppSourceBoundLists.RemoveAll(l => l.ListEntity.Id == list.Id);
            list.Delete();
        }

        private bool TryGetEntityFromGridSender(object sender, out IEntity entity)
        {
            entity = (sender as FrameworkElement)?.DataContext as IEntity;
            return entity != null;
        }

        /// <summary>Makes a new empty space, named in the space dialog, and goes to it.</summary>
        public void DoSpaceAddEmptySpace(object sender, RoutedEventArgs e)
        {
            DoMenuHide(sender, e);
            var dialog = new ZALVIRIO.WPF.Configuration.Controls.AddSpaceDialog(false) { Owner = ParentWindow };
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            string spaces = Directory.CreateDirectory(Path.Combine(ZALVIRIO.Configuration.Settings.ConfigurationManager.RootFolderPath, "Spaces")).FullName;
            string path = ZALVIRIO.Configuration.Settings.ConfigurationManager.GetValidSpacePath(spaces, dialog.SpaceName);
            DoNavigateToSpace(CreateNewSpace(dialog.SpaceName, path, path, null, InputType.Mouse), null);
        }

        /// <summary>A new space of the user in the root model, with its own folder and model.</summary>
        private IEntity CreateNewSpace(string title, string source, string path, string accountId, InputType inputType)
        {
            var space = _SIM.CreateSpaceEntity(title, path, ModelKind.Space, accountId);
            space.ZPos = GetDefaultEntityRect(1);
            _SIM.RootModel.Add(space);
            _SIM.CreateAndLoadNewModel(space);
            return space;
        }

        /// <summary>Follows the copy or download of an entity's file: the entity shows its progress, then its new thumbnail.</summary>
        private void EntityCopyProgressChanged(object sender, EntityCopyProgressChangedEventArgs e)
        {
            Platform.InvokeInUI(() =>
            {
                var entity = Model?.GetEntityById(e.Id.ToString());
                if (entity == null)
                    return;
                entity.Tag = !e.Completed;
                if (e.Completed)
                {
                    if (e.Error != null)
                        Log.Exception("Copy of the file of \"" + entity.Title + "\"", e.Error);
                    ThumbnailProviderFactory.Instance?.ClearThumbnail(entity);
                }
                entity.Refresh();
            });
        }

        public void DoSpaceAddFile(object sender, RoutedEventArgs e)
        {
            DoMenuHide(sender, e);
            var dialog = new OpenFileDialog { Multiselect = true, Title = "Add files to this space" };
            if (dialog.ShowDialog(ParentWindow).GetValueOrDefault())
            {
                var pos = GetDefaultEntityRect(1);
                foreach (var file in dialog.FileNames)
                    AddEntityFileList(file, false, ref pos);
            }
        }

        public void DoSpaceAddWebPage(object sender, RoutedEventArgs e)
        {
            var pos = lbCanvas.TranslatePoint(new Point(MenuPos.X, MenuPos.Y), CanvasControl);
            DoMenuHide(sender, e);
            DoAddWebPage(Model, pos);
        }

        /// <summary>Opens the space's folder in the shell, where it is shared like any folder.</summary>
        public void DoSpaceShare(object sender, RoutedEventArgs e)
        {
            DoMenuHide(sender, e);
            if (Directory.Exists(Model?.BaseFolder))
                Process.Start("explorer.exe", Model.BaseFolder);
        }

        public void DoLassoSelection(object sender, RoutedEventArgs e)
        {
            DoMenuHide(sender, e);
            SwitchOnLassoSelectionMode();
        }

        public void DoFind(object sender, RoutedEventArgs e)
        {
            DoMenuHide(sender, e);
            if (OnDoFind != null) OnDoFind();
            else DoFocusOnSearch();
        }

        public void DoFocusOnCanvas(object sender, RoutedEventArgs e) => lbCanvas.Focus();

        public void DoBuildFTIndex(object sender, RoutedEventArgs e) => _SIM.TryBuildFullTextSearchIndex();

        /// <summary>Sends the space's generic files to the processors again, which give each the kind its extension names.</summary>
        public void DoExtractKindsForAllGenericFiles(object sender, RoutedEventArgs e)
        {
            foreach (var entity in Model.Entities.Where(en => en.IsLive && en.Kind == "DalviRia.Kinds.File").ToList())
                _SIM.SemanticPipelineProcessor.Publish(entity, "/Incoming/Files/Generic/", "Frame");
        }

        public void DoShowStats(object sender, RoutedEventArgs e)
        {
            DoMenuHide(sender, e);
            MessageBox.Show(
                "Items in this space: " + Model.Entities.Count(en => en.IsLive) + Environment.NewLine +
                "Topics: " + Model.VisualClusters.Count + Environment.NewLine +
                "Spaces: " + _SIM.Models.Count + Environment.NewLine +
                "Items in the full-text index: " + _SIM.FullTextSearchIndexer?.TotalIndexedEntitiesCount + Environment.NewLine +
                "Started in " + _SIM.BootTime.ToString("0.0") + " s", "DalviRia");
        }

        private void toggleButtonSpatialView_Click(object sender, RoutedEventArgs e) => SwitchToSpatialView();
    }
}
