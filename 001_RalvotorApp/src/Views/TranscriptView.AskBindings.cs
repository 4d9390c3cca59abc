/*
 * Binds one TranscriptLine to a fixed set of XAML elements, obj47 through obj71, and keeps them
 * current as the line and its Question change. Connect captures the elements, and a data root is
 * set either through DataContextChanged or through ProcessBindings; Update_ then pushes every
 * bound property to its element. Plain values are written at once. Values that pass through the Ui
 * helpers are queued as Invoke delegates in PendingFunctionBindings and run together by
 * CompleteUpdate. The nested tracking class subscribes to PropertyChanged on the line and its
 * Question, holds the bindings object only weakly, and routes each notification back to the
 * matching Update method with DATA_CHANGED before flushing the queue.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ralvotor.App.Support;

namespace Ralvotor.App.Views;

public sealed partial class TranscriptView : UserControl
{
    private partial class TranscriptView_obj47_Bindings
    {
        /// <summary>
        /// Stores each element handed over by connection id, cast with WinRT CastExtensions.As to
        /// the element type expected for that id. Connect must have run for an id before an update
        /// can reach that element.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 47:
                    // Only the root Border, id 47, is held through a WeakReference.
                    // ProcessBindings later reads it back via Target, which can be null once the
                    // Border is gone, to detach DataContextChanged.
                    this.obj47 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target));
                    break;
                case 48:
                    this.obj48 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 49:
                    this.obj49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 50:
                    this.obj50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 51:
                    this.obj51 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 52:
                    this.obj52 = global::WinRT.CastExtensions.As<global::Ralvotor.App.Views.Transcript.QuestionHint>(target);
                    break;
                case 53:
                    this.obj53 = global::WinRT.CastExtensions.As<global::Ralvotor.App.Controls.HStack>(target);
                    break;
                case 54:
                    this.obj54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    break;
                case 55:
                    this.obj55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    break;
                case 56:
                    this.obj56 = global::WinRT.CastExtensions.As<global::Ralvotor.App.Views.Transcript.QuestionHint>(target);
                    break;
                case 57:
                    this.obj57 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsRepeater>(target);
                    break;
                case 58:
                    this.obj58 = global::WinRT.CastExtensions.As<global::Ralvotor.App.Views.Transcript.QuestionHint>(target);
                    break;
                case 67:
                    this.obj67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 68:
                    this.obj68 = global::WinRT.CastExtensions.As<global::Ralvotor.App.Controls.LinkButton>(target);
                    break;
                case 69:
                    this.obj69 = global::WinRT.CastExtensions.As<global::Ralvotor.App.Controls.LinkButton>(target);
                    break;
                case 70:
                    this.obj70 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                    break;
                case 71:
                    this.obj71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                // Ids that are not listed fall through to default and are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null for every id and target, so no element in this set gets a nested binding
        /// connector.
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }

        /// <summary>
        /// Reacts to the root's DataContext changing. SetDataRoot always releases the current
        /// listeners, and only a non-null new value replaces dataRoot and triggers a full Update. A
        /// null DataContext therefore leaves dataRoot as it was, with its listeners detached and
        /// the elements untouched.
        /// </summary>
        public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
        {
            if (this.SetDataRoot(args.NewValue))
            {
                this.Update();
            }
        }

        /// <summary>
        /// Entry point for item containers: forwards the item and its phase to the four-argument
        /// ProcessBindings and returns the phase it reports. That phase is always -1, so no later
        /// phase is requested for the item.
        /// </summary>
        public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            int nextPhase = -1;
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
            return nextPhase;
        }

        /// <summary>
        /// Resetting the template is handled the same way as recycling: only the listeners are
        /// released.
        /// </summary>
        public void ResetTemplate()
        {
            Recycle();
        }

        /// <summary>
        /// Detaches every PropertyChanged listener without clearing dataRoot or the element values.
        /// A recycled container therefore stops reacting to its old line until new bindings are
        /// processed.
        /// </summary>
        public void Recycle()
        {
            bindingsTracking.ReleaseAllListeners();
        }

        /// <summary>
        /// Runs a full Update only while the initialized flag is false. Update sets the flag and
        /// StopTracking clears it, so Initialize after StopTracking refreshes everything again.
        /// </summary>
        public void Initialize()
        {
            if (!this.initialized)
            {
                this.Update();
            }
        }

        /// <summary>
        /// Full refresh from dataRoot with NOT_PHASED, which is part of every mask checked in this
        /// class, then marks the bindings initialized.
        /// </summary>
        public void Update()
        {
            this.Update_(this.dataRoot, NOT_PHASED);
            this.initialized = true;
        }

        /// <summary>
        /// Detaches listeners and clears initialized; dataRoot and the element values stay, and the
        /// next Initialize does a full Update.
        /// </summary>
        public void StopTracking()
        {
            bindingsTracking.ReleaseAllListeners();
            this.initialized = false;
        }

        /// <summary>
        /// Always throws ArgumentException, whatever the id, because this binding set keeps no
        /// elements that can be unloaded and reconnected.
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// Pushes every bound value of one TranscriptLine. It first re-points the root
        /// PropertyChanged listener. When the line is non-null it hands each property to its Update
        /// method. It then sets the four Tags, queues every function binding directly, and flushes
        /// the queue with CompleteUpdate. The direct queueing repeats what the bool Update methods
        /// already queued, but PendingFunctionBindings is keyed by name, so each Invoke still runs
        /// once per pass.
        /// </summary>
        private void Update_(global::Ralvotor.Core.Model.TranscriptLine obj, int phase)
        {
            // Runs before the null check, so a null line still unsubscribes from the current
            // dataRoot.
            bindingsTracking.UpdateChildListeners_(obj);
            if (null != obj)
            {
                // The mask lets through a full update (NOT_PHASED), a property change
                // (DATA_CHANGED) or container phase 0 (1 << 0 = 1). ProcessBindings sends phase n
                // as 1 << n, so phase 0 always matches here.
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // TranscriptLine: Hint, HasHint, HasDetail, AnswerText, IsAnswered, ShowsChoices, Question, ShowsTextHint, ShowsYesNo, Detail, IsDiff, IsExpanded, FullDetail, Text
                    this.Update_Hint(obj.Hint, phase);
                    // The bool properties are not written to any element here. Their Update
                    // methods only queue the Invoke that turns the value into a Visibility, and
                    // that Invoke rereads the value from dataRoot when it runs.
                    this.Update_HasHint(obj.HasHint, phase);
                    this.Update_HasDetail(obj.HasDetail, phase);
                    this.Update_AnswerText(obj.AnswerText, phase);
                    this.Update_IsAnswered(obj.IsAnswered, phase);
                    this.Update_ShowsChoices(obj.ShowsChoices, phase);
                    // Question is followed one level further: its Choices collection feeds obj57,
                    // and the Question object itself feeds three QuestionHint elements.
                    this.Update_Question(obj.Question, phase);
                    this.Update_ShowsTextHint(obj.ShowsTextHint, phase);
                    this.Update_ShowsYesNo(obj.ShowsYesNo, phase);
                    this.Update_Detail(obj.Detail, phase);
                    this.Update_IsDiff(obj.IsDiff, phase);
                    this.Update_IsExpanded(obj.IsExpanded, phase);
                    this.Update_FullDetail(obj.FullDetail, phase);
                    this.Update_Text(obj.Text, phase);
                }
            }
            // obj54, obj55, obj68 and obj69 get the TranscriptLine itself as Tag, null included.
            // Property notifications call the per-property methods rather than Update_, and this
            // mask leaves out DATA_CHANGED, so the Tags change only on a full or phased pass.
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj54, obj, null);
            }
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj55, obj, null);
            }
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj68, obj, null);
            }
            if ((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj69, obj, null);
            }
            // Update_Ralvotor_App_Support_Ui_M_Show_4287367405
            this.Update_Ralvotor_App_Support_Ui_M_Show_4287367405(phase);
            // Update_Ralvotor_App_Support_Ui_M_Show_812991463
            this.Update_Ralvotor_App_Support_Ui_M_Show_812991463(phase);
            // Update_Ralvotor_App_Support_Ui_M_Show_1122553787
            this.Update_Ralvotor_App_Support_Ui_M_Show_1122553787(phase);
            // Update_Ralvotor_App_Support_Ui_M_Show_3149159116
            this.Update_Ralvotor_App_Support_Ui_M_Show_3149159116(phase);
            // Update_Ralvotor_App_Support_Ui_M_Show_3475904982
            this.Update_Ralvotor_App_Support_Ui_M_Show_3475904982(phase);
            // Update_Ralvotor_App_Support_Ui_M_Show_1668669916
            this.Update_Ralvotor_App_Support_Ui_M_Show_1668669916(phase);

            // Update_Ralvotor_App_Support_Ui_M_Show_2356745373
            this.Update_Ralvotor_App_Support_Ui_M_Show_2356745373(phase);
            // Update_Ralvotor_App_Support_Ui_M_ShowValue_567144602
            this.Update_Ralvotor_App_Support_Ui_M_ShowValue_567144602(phase);

            // Update_Ralvotor_App_Support_Ui_M_Arrow_2356745373
            this.Update_Ralvotor_App_Support_Ui_M_Arrow_2356745373(phase);

            // Runs every Invoke queued above in one batch with the same phase, after all plain
            // values have been written.
            CompleteUpdate(phase);
        }

        /// <summary>
        /// Hint is written to obj48's Text. obj48's Visibility comes separately, from HasHint
        /// through Show_4287367405.
        /// </summary>
        private void Update_Hint(global::System.String obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj48, obj, null);
            }
        }

        /// <summary>
        /// The incoming bool is ignored. The call only queues Show_4287367405, whose Invoke reads
        /// HasHint again from dataRoot when CompleteUpdate runs.
        /// </summary>
        private void Update_HasHint(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_4287367405^
                this.Update_Ralvotor_App_Support_Ui_M_Show_4287367405(phase);
            }
        }

        /// <summary>
        /// Queues, under a fixed name, the delegate that sets obj48's Visibility. A second queueing
        /// before the flush overwrites the same key, so the delegate still runs once.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_4287367405(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_4287367405"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_4287367405;
            }
        }

        /// <summary>
        /// Ignores the value and queues Show_812991463, which drives obj49's Visibility from
        /// HasDetail.
        /// </summary>
        private void Update_HasDetail(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_812991463^
                this.Update_Ralvotor_App_Support_Ui_M_Show_812991463(phase);
            }
        }

        /// <summary>
        /// Same keyed queueing as the other function bindings, here for obj49, the StackPanel
        /// connected as id 49.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_812991463(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_812991463"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_812991463;
            }
        }

        /// <summary>
        /// AnswerText goes straight into obj50's Text. Whether obj50 is visible depends on
        /// IsAnswered, through Show_1122553787.
        /// </summary>
        private void Update_AnswerText(global::System.String obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj50, obj, null);
            }
        }

        /// <summary>
        /// Queues Show_1122553787 so that obj50's Visibility follows IsAnswered.
        /// </summary>
        private void Update_IsAnswered(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_1122553787^
                this.Update_Ralvotor_App_Support_Ui_M_Show_1122553787(phase);
            }
        }

        /// <summary>
        /// Keyed queueing for obj50's Visibility; the phase mask matches the one its Invoke checks
        /// again before writing.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_1122553787(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_1122553787"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_1122553787;
            }
        }

        /// <summary>
        /// Queues Show_3149159116 so that obj51's Visibility follows ShowsChoices.
        /// </summary>
        private void Update_ShowsChoices(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_3149159116^
                this.Update_Ralvotor_App_Support_Ui_M_Show_3149159116(phase);
            }
        }

        /// <summary>
        /// Keyed queueing for obj51's Visibility from ShowsChoices.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_3149159116(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_3149159116"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_3149159116;
            }
        }

        /// <summary>
        /// Re-points the Question listener to the new Question, then sets that Question on the
        /// three QuestionHint elements obj52, obj56 and obj58. Choices is read and bound only when
        /// the Question is non-null.
        /// </summary>
        private void Update_Question(global::Ralvotor.Core.Model.Question obj, int phase)
        {
            // Called before the null check, so moving to a null Question unsubscribes from the
            // previous one held in cache_Question.
            bindingsTracking.UpdateChildListeners_Question(obj);
            if (null != obj)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // Question: Choices
                    this.Update_Question_Choices(obj.Choices, phase);
                }
            }
            // The same Question, null included, goes to each of the three QuestionHint elements.
            // obj52's Visibility is handled separately, by ShowsTextHint.
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_QuestionHint_Question(this.obj52, obj, null);
            }
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_QuestionHint_Question(this.obj56, obj, null);
            }
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_QuestionHint_Question(this.obj58, obj, null);
            }
        }

        /// <summary>
        /// Queues Show_3475904982 so that obj52's Visibility follows ShowsTextHint.
        /// </summary>
        private void Update_ShowsTextHint(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_3475904982^
                this.Update_Ralvotor_App_Support_Ui_M_Show_3475904982(phase);
            }
        }

        /// <summary>
        /// Keyed queueing for obj52's Visibility from ShowsTextHint.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_3475904982(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_3475904982"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_3475904982;
            }
        }

        /// <summary>
        /// Queues Show_1668669916 so that obj53, the HStack, follows ShowsYesNo.
        /// </summary>
        private void Update_ShowsYesNo(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_1668669916^
                this.Update_Ralvotor_App_Support_Ui_M_Show_1668669916(phase);
            }
        }

        /// <summary>
        /// Keyed queueing for obj53's Visibility from ShowsYesNo.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_1668669916(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_1668669916"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_1668669916;
            }
        }

        /// <summary>
        /// Passes the Choices collection to UpdateChildListeners_Question_Choices and then sets it
        /// as obj57's ItemsSource.
        /// </summary>
        private void Update_Question_Choices(global::System.Collections.ObjectModel.ObservableCollection<global::Ralvotor.Core.Model.QuestionChoice> obj, int phase)
        {
            bindingsTracking.UpdateChildListeners_Question_Choices(obj);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsRepeater_ItemsSource(this.obj57, obj, null);
            }
        }

        /// <summary>
        /// Detail is handed to obj67 through the Painted Code setter. IsDiff sets Painted Diff on
        /// the same TextBlock, and IsExpanded drives its Visibility.
        /// </summary>
        private void Update_Detail(global::System.String obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_Painted_Code(this.obj67, obj, null);
            }
        }

        /// <summary>
        /// IsDiff goes to obj67 through the Painted Diff setter, which is called here without the
        /// trailing null argument the other setters take.
        /// </summary>
        private void Update_IsDiff(bool obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_Painted_Diff(this.obj67, obj);
            }
        }

        /// <summary>
        /// One property feeds two function bindings, both from IsExpanded: Show_2356745373 sets
        /// obj67's Visibility and Arrow_2356745373 sets obj70's Run text.
        /// </summary>
        private void Update_IsExpanded(bool obj, int phase)
        {
            {
                // Update_Ralvotor_App_Support_Ui_M_Show_2356745373^
                this.Update_Ralvotor_App_Support_Ui_M_Show_2356745373(phase);
            }
            {
                // Update_Ralvotor_App_Support_Ui_M_Arrow_2356745373^
                this.Update_Ralvotor_App_Support_Ui_M_Arrow_2356745373(phase);
            }
        }

        /// <summary>
        /// Keyed queueing for obj67's Visibility from IsExpanded.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Show_2356745373(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_2356745373"] = this.Invoke_Ralvotor_App_Support_Ui_M_Show_2356745373;
            }
        }

        /// <summary>
        /// Queues ShowValue_567144602 only when FullDetail is non-null. When FullDetail is null
        /// nothing is queued here, and obj69's Visibility is refreshed only by the direct queueing
        /// in a full Update_ pass.
        /// </summary>
        private void Update_FullDetail(global::System.String obj, int phase)
        {
            if (null != obj)
            {
                {
                    // Update_Ralvotor_App_Support_Ui_M_ShowValue_567144602^
                    this.Update_Ralvotor_App_Support_Ui_M_ShowValue_567144602(phase);
                }
            }
        }

        /// <summary>
        /// Keyed queueing for obj69's Visibility from FullDetail.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_ShowValue_567144602(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_ShowValue_567144602"] = this.Invoke_Ralvotor_App_Support_Ui_M_ShowValue_567144602;
            }
        }

        /// <summary>
        /// Keyed queueing for obj70's Text from IsExpanded. Its key differs from Show_2356745373,
        /// so both entries stay in the dictionary and both run.
        /// </summary>
        private void Update_Ralvotor_App_Support_Ui_M_Arrow_2356745373(int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                this.PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Arrow_2356745373"] = this.Invoke_Ralvotor_App_Support_Ui_M_Arrow_2356745373;
            }
        }

        /// <summary>
        /// Text is written straight into obj71's Text, with no function binding.
        /// </summary>
        private void Update_Text(global::System.String obj, int phase)
        {
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj71, obj, null);
            }
        }
        /// <summary>
        /// Run from CompleteUpdate. It rereads HasHint from dataRoot rather than using the value
        /// that queued it, passes that to Ui.Show, and writes the returned Visibility to obj48 if
        /// the phase passes the mask. Example: HasHint changes, so PropertyChanged_ calls
        /// Update_HasHint with DATA_CHANGED, the delegate is queued, and the flush at the end of
        /// PropertyChanged_ runs this method.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_4287367405(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            // When dataRoot is null, TryGet_HasHint returns false and obj48 keeps its current
            // Visibility.
            if (!TryGet_HasHint(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_b_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj48, Dot_b_res);
            }
        }
        /// <summary>
        /// Same pattern: HasDetail is read from dataRoot and passed through Ui.Show to obj49's
        /// Visibility; a null dataRoot leaves obj49 as it is.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_812991463(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            if (!TryGet_HasDetail(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_b_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj49, Dot_b_res);
            }
        }
        /// <summary>
        /// IsAnswered from dataRoot goes through Ui.Show to obj50's Visibility, and is skipped when
        /// there is no root.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_1122553787(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            if (!TryGet_IsAnswered(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_c_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj50, Dot_c_res);
            }
        }
        /// <summary>
        /// ShowsChoices from dataRoot goes through Ui.Show to obj51's Visibility, and is skipped
        /// when there is no root.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_3149159116(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            if (!TryGet_ShowsChoices(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_b_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj51, Dot_b_res);
            }
        }
        /// <summary>
        /// ShowsTextHint from dataRoot goes through Ui.Show to the QuestionHint obj52's Visibility,
        /// and is skipped when there is no root.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_3475904982(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            if (!TryGet_ShowsTextHint(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_d_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj52, Dot_d_res);
            }
        }
        /// <summary>
        /// ShowsYesNo from dataRoot goes through Ui.Show to the HStack obj53's Visibility, and is
        /// skipped when there is no root.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_1668669916(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            if (!TryGet_ShowsYesNo(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_b_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj53, Dot_b_res);
            }
        }
        /// <summary>
        /// IsExpanded from dataRoot goes through Ui.Show to obj67's Visibility. The Arrow binding
        /// reads the same property separately.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Show_2356745373(int phase)
        {
            // Ralvotor.App.Support.Ui.Show(System.Boolean)
            bool Union_b;
            if (!TryGet_IsExpanded(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_f_res = global::Ralvotor.App.Support.Ui.Show(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj67, Dot_f_res);
            }
        }
        /// <summary>
        /// Uses Ui.ShowValue on the FullDetail string instead of Ui.Show. The string read from
        /// dataRoot may be null even when TryGet_FullDetail returns true, and it is passed on as
        /// is.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_ShowValue_567144602(int phase)
        {
            // Ralvotor.App.Support.Ui.ShowValue(System.String)
            string Union_b;
            if (!TryGet_FullDetail(out Union_b))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility Dot_b_res = global::Ralvotor.App.Support.Ui.ShowValue(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj69, Dot_b_res);
            }
        }
        /// <summary>
        /// Shares IsExpanded with Show_2356745373, but writes Ui.Arrow's string result to the Run
        /// obj70 instead of a Visibility.
        /// </summary>
        private void Invoke_Ralvotor_App_Support_Ui_M_Arrow_2356745373(int phase)
        {
            // Ralvotor.App.Support.Ui.Arrow(System.Boolean)
            bool Union_b;
            if (!TryGet_IsExpanded(out Union_b))
            {
                return;
            }
            string Dot_e_res = global::Ralvotor.App.Support.Ui.Arrow(Union_b);
            if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(this.obj70, Dot_e_res, null);
            }
        }

        /// <summary>
        /// Reads HasHint from the current dataRoot. With no root it returns false with val false,
        /// so the caller skips writing.
        /// </summary>
        private bool TryGet_HasHint(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).HasHint;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// HasDetail from dataRoot, or false and false when there is no root.
        /// </summary>
        private bool TryGet_HasDetail(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).HasDetail;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// IsAnswered from dataRoot, or false and false when there is no root.
        /// </summary>
        private bool TryGet_IsAnswered(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).IsAnswered;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// ShowsChoices from dataRoot, or false and false when there is no root.
        /// </summary>
        private bool TryGet_ShowsChoices(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).ShowsChoices;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// ShowsTextHint from dataRoot, or false and false when there is no root.
        /// </summary>
        private bool TryGet_ShowsTextHint(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).ShowsTextHint;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// ShowsYesNo from dataRoot, or false and false when there is no root.
        /// </summary>
        private bool TryGet_ShowsYesNo(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).ShowsYesNo;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// IsExpanded from dataRoot, shared by the Show and Arrow bindings; false and false when
        /// there is no root.
        /// </summary>
        private bool TryGet_IsExpanded(out bool val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).IsExpanded;
                return true;
            }
            else
            {
                val = false;
                return false;
            }
        }

        /// <summary>
        /// The string variant: false and null when there is no root, otherwise true with
        /// FullDetail's value, whether null or not.
        /// </summary>
        private bool TryGet_FullDetail(out string val)
        {
            global::Ralvotor.Core.Model.TranscriptLine component_;
            if (TryGet_(out component_) && null != component_)
            {
                val = (component_).FullDetail;
                return true;
            }
            else
            {
                val = null;
                return false;
            }
        }

        /// <summary>
        /// Always succeeds and returns dataRoot as it stands, null included; the null check is left
        /// to each TryGet_ caller.
        /// </summary>
        private bool TryGet_(out global::Ralvotor.Core.Model.TranscriptLine val)
        {
            val = this.dataRoot;
            return true;
        }
        /// <summary>
        /// Flushes the queue of function bindings, running each with the given phase.
        /// </summary>
        private void CompleteUpdate(int phase)
        {
            // The queue is swapped for a new dictionary before any delegate runs. Entries queued
            // while the old one is enumerated therefore land in the new dictionary instead of
            // changing the collection being iterated, and each flush leaves an empty queue behind.
            System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> tempBindings = PendingFunctionBindings;
            PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();
            foreach (var pendingNotification in tempBindings.Values)
            {
                pendingNotification(phase);
            }
        }

        /// <summary>
        /// Item-container path. On phase 0 it adopts the item as dataRoot, detaches
        /// DataContextChanged from the root Border once, and marks the bindings initialized. On
        /// every phase it runs Update_ on the item with the mask 1 &lt;&lt; phase. nextPhase always
        /// comes back as -1.
        /// </summary>
        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            if (phase == 0)
            {
                nextPhase = -1;
                this.SetDataRoot(item);
                // removedDataContextHandler makes the detach happen once per bindings object; from
                // then on the container's items, not DataContext, decide the root.
                if (!this.removedDataContextHandler)
                {
                    this.removedDataContextHandler = true;
                    var bindingRoot = this.obj47.Target as global::Microsoft.UI.Xaml.Controls.Border;
                    // obj47 is held weakly, so the Border may already be gone, and then there is
                    // nothing to detach.
                    if (bindingRoot != null)
                    {
                        ((global::Microsoft.UI.Xaml.FrameworkElement)(bindingRoot)).DataContextChanged -= this.DataContextChangedHandler;
                    }
                }
                this.initialized = true;
            }
            // Example: phase 0 gives mask 1, which matches the (1 << 0) term in every check. Phase
            // 2 gives 4, which passes a check only if NOT_PHASED or DATA_CHANGED shares that bit.
            Update_(global::WinRT.CastExtensions.As<global::Ralvotor.Core.Model.TranscriptLine>(item), 1 << phase);
        }

        /// <summary>
        /// Releases all listeners first in every case, then stores the new root, cast to
        /// TranscriptLine, only when it is non-null. The return value says whether a root was set
        /// and an Update should follow.
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            // Must come before the assignment. UpdateChildListeners_ unsubscribes from whatever
            // dataRoot holds at that moment, so once dataRoot points at the new line, the old one
            // could no longer be detached this way.
            bindingsTracking.ReleaseAllListeners();
            if (null != newDataRoot)
            {
                this.dataRoot = global::WinRT.CastExtensions.As<global::Ralvotor.Core.Model.TranscriptLine>(newDataRoot);
                return true;
            }
            return false;
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private partial class TranscriptView_obj47_BindingsTracking
        {
            /// <summary>
            /// Weak because the model's PropertyChanged events keep this tracking object reachable
            /// through its handler delegates; a strong field would keep the bindings object alive
            /// along with it.
            /// </summary>
            private System.WeakReference<TranscriptView_obj47_Bindings> weakRefToBindingObj;

            /// <summary>
            /// Captures only a weak reference to the bindings object it serves.
            /// </summary>
            public TranscriptView_obj47_BindingsTracking(TranscriptView_obj47_Bindings obj)
            {
                weakRefToBindingObj = new System.WeakReference<TranscriptView_obj47_Bindings>(obj);
            }

            /// <summary>
            /// Returns the bindings object, or null once it has been collected. On first finding it
            /// gone, it drops the weak reference and releases listeners, and later calls return
            /// null at once.
            /// </summary>
            public TranscriptView_obj47_Bindings TryGetBindingObject()
            {
                TranscriptView_obj47_Bindings bindingObject = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObject);
                    if (bindingObject == null)
                    {
                        weakRefToBindingObj = null;
                        this.ReleaseAllListeners();
                    }
                }
                return bindingObject;
            }

            /// <summary>
            /// Passes null to all three listener updaters, for the root line, its Question and the
            /// Choices. dataRoot itself is not cleared by this.
            /// </summary>
            public void ReleaseAllListeners()
            {
                UpdateChildListeners_(null);
                UpdateChildListeners_Question(null);
                UpdateChildListeners_Question_Choices(null);
            }

            /// <summary>
            /// Handles PropertyChanged from the root line. A null or empty property name refreshes
            /// every property, a known name refreshes just that one, and an unknown name refreshes
            /// nothing; in each case the queue is flushed afterwards with DATA_CHANGED. Nothing
            /// happens once the bindings object is gone.
            /// </summary>
            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                var bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    string propName = e.PropertyName;
                    // sender is cast with as, so a sender that is not a TranscriptLine gives null
                    // and every branch skips its update.
                    var component = sender as global::Ralvotor.Core.Model.TranscriptLine;
                    if (String.IsNullOrEmpty(propName))
                    {
                        if (null != component)
                        {
                            // TranscriptLine: Hint, HasHint, HasDetail, AnswerText, IsAnswered, ShowsChoices, Question, ShowsTextHint, ShowsYesNo, Detail, IsDiff, IsExpanded, FullDetail, Text
                            bindingObj.Update_Hint((component).Hint, DATA_CHANGED);
                            bindingObj.Update_HasHint((component).HasHint, DATA_CHANGED);
                            bindingObj.Update_HasDetail((component).HasDetail, DATA_CHANGED);
                            bindingObj.Update_AnswerText((component).AnswerText, DATA_CHANGED);
                            bindingObj.Update_IsAnswered((component).IsAnswered, DATA_CHANGED);
                            bindingObj.Update_ShowsChoices((component).ShowsChoices, DATA_CHANGED);
                            bindingObj.Update_Question((component).Question, DATA_CHANGED);
                            bindingObj.Update_ShowsTextHint((component).ShowsTextHint, DATA_CHANGED);
                            bindingObj.Update_ShowsYesNo((component).ShowsYesNo, DATA_CHANGED);
                            bindingObj.Update_Detail((component).Detail, DATA_CHANGED);
                            bindingObj.Update_IsDiff((component).IsDiff, DATA_CHANGED);
                            bindingObj.Update_IsExpanded((component).IsExpanded, DATA_CHANGED);
                            bindingObj.Update_FullDetail((component).FullDetail, DATA_CHANGED);
                            bindingObj.Update_Text((component).Text, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        // Example: a change to IsExpanded calls Update_IsExpanded, which queues
                        // Show_2356745373 and Arrow_2356745373; the flush below then sets obj67's
                        // Visibility and obj70's text.
                        switch (propName)
                        {
                            case "Hint":
                                {
                                    if (null != component)
                                    {
                                        // P: Hint
                                        bindingObj.Update_Hint((component).Hint, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "HasHint":
                                {
                                    if (null != component)
                                    {
                                        // P: HasHint
                                        bindingObj.Update_HasHint((component).HasHint, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "HasDetail":
                                {
                                    if (null != component)
                                    {
                                        // P: HasDetail
                                        bindingObj.Update_HasDetail((component).HasDetail, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "AnswerText":
                                {
                                    if (null != component)
                                    {
                                        // P: AnswerText
                                        bindingObj.Update_AnswerText((component).AnswerText, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "IsAnswered":
                                {
                                    if (null != component)
                                    {
                                        // P: IsAnswered
                                        bindingObj.Update_IsAnswered((component).IsAnswered, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "ShowsChoices":
                                {
                                    if (null != component)
                                    {
                                        // P: ShowsChoices
                                        bindingObj.Update_ShowsChoices((component).ShowsChoices, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "Question":
                                {
                                    if (null != component)
                                    {
                                        // P: Question
                                        bindingObj.Update_Question((component).Question, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "ShowsTextHint":
                                {
                                    if (null != component)
                                    {
                                        // P: ShowsTextHint
                                        bindingObj.Update_ShowsTextHint((component).ShowsTextHint, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "ShowsYesNo":
                                {
                                    if (null != component)
                                    {
                                        // P: ShowsYesNo
                                        bindingObj.Update_ShowsYesNo((component).ShowsYesNo, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "Detail":
                                {
                                    if (null != component)
                                    {
                                        // P: Detail
                                        bindingObj.Update_Detail((component).Detail, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "IsDiff":
                                {
                                    if (null != component)
                                    {
                                        // P: IsDiff
                                        bindingObj.Update_IsDiff((component).IsDiff, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "IsExpanded":
                                {
                                    if (null != component)
                                    {
                                        // P: IsExpanded
                                        bindingObj.Update_IsExpanded((component).IsExpanded, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "FullDetail":
                                {
                                    if (null != component)
                                    {
                                        // P: FullDetail
                                        bindingObj.Update_FullDetail((component).FullDetail, DATA_CHANGED);
                                    }
                                }
                                break;
                            case "Text":
                                {
                                    if (null != component)
                                    {
                                        // P: Text
                                        bindingObj.Update_Text((component).Text, DATA_CHANGED);
                                    }
                                }
                                break;
                        }
                    }
                    // Runs even when no case matched; with nothing queued it only swaps in an
                    // empty dictionary.
                    bindingObj.CompleteUpdate(DATA_CHANGED);
                }
            }

            /// <summary>
            /// Moves the root subscription. It unsubscribes PropertyChanged_ from the current
            /// dataRoot and, for a non-null line, makes that line dataRoot and subscribes to it.
            /// Removing before adding keeps a single handler when the same line is passed twice.
            /// With null it only unsubscribes and leaves dataRoot set, and it does nothing once the
            /// bindings object is gone.
            /// </summary>
            public void UpdateChildListeners_(global::Ralvotor.Core.Model.TranscriptLine obj)
            {
                var bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    if (null != bindingObj.dataRoot)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                    }

                    if (null != obj)
                    {
                        bindingObj.dataRoot = obj;

                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                    }
                }
            }

            /// <summary>
            /// The Question currently subscribed to. New Questions are compared by reference
            /// against it.
            /// </summary>
            private global::Ralvotor.Core.Model.Question cache_Question = null;

            /// <summary>
            /// Question notifications: a null or empty name, or "Choices", rebinds obj57's
            /// ItemsSource from the new Choices; other names change nothing. The queue is flushed
            /// with DATA_CHANGED either way.
            /// </summary>
            public void PropertyChanged_Question(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                var bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    string propName = e.PropertyName;
                    var component = sender as global::Ralvotor.Core.Model.Question;
                    if (String.IsNullOrEmpty(propName))
                    {
                        if (null != component)
                        {
                            // Question: Choices
                            bindingObj.Update_Question_Choices((component).Choices, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch (propName)
                        {
                            case "Choices":
                                {
                                    if (null != component)
                                    {
                                        // P: Choices
                                        bindingObj.Update_Question_Choices((component).Choices, DATA_CHANGED);
                                    }
                                }
                                break;
                        }
                    }
                    bindingObj.CompleteUpdate(DATA_CHANGED);
                }
            }

            /// <summary>
            /// Resubscribes only when the Question differs by reference from cache_Question, so
            /// repeated updates with the same Question neither add nor drop a handler. Unlike the
            /// root updater, it works without the bindings object.
            /// </summary>
            public void UpdateChildListeners_Question(global::Ralvotor.Core.Model.Question obj)
            {
                if (obj != cache_Question)
                {
                    if (null != cache_Question)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)cache_Question).PropertyChanged -= PropertyChanged_Question;
                        cache_Question = null;
                    }
                    if (null != obj)
                    {
                        cache_Question = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Question;
                    }
                }
            }

            /// <summary>
            /// On a Choices property notification it flushes the pending function bindings without
            /// rebinding anything.
            /// </summary>
            public void PropertyChanged_Question_Choices(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                var bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    bindingObj.CompleteUpdate(DATA_CHANGED);
                }
            }

            /// <summary>
            /// Does the same flush for collection changes in Choices; this handler does not touch
            /// obj57's ItemsSource.
            /// </summary>
            public void CollectionChanged_Question_Choices(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                var bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    bindingObj.CompleteUpdate(DATA_CHANGED);
                }
            }

            private global::System.Collections.ObjectModel.ObservableCollection<global::Ralvotor.Core.Model.QuestionChoice> cache_Question_Choices = null;
        }
    }
}
