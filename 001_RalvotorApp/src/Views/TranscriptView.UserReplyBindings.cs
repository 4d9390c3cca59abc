/*
 * Keeps the elements of two transcript-line templates in step with the TranscriptLine each one
 * shows: one pushes the line's Text into a ReplyText, the other pushes HasImages, Images, Text,
 * Queued and QueuedNote into an HStack, an ImageLinks, two Runs and the root Grid's Tag. A list
 * control drives each binding object through ProcessBindings per container phase, or through
 * DataContextChanged until the first phase-0 call removes that handler. SetDataRoot swaps the
 * line, and Update_ pushes every value whose phase mask passes. A tracking helper subscribes to
 * the line's PropertyChanged and reruns only the setters for the named property. Values that go
 * through a helper method (Ui.Show, Ui.Lead) are queued by key and run once per pass in
 * CompleteUpdate.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

#pragma warning disable 9113 // Parameter is not read.
#pragma warning disable 114 // new keyword hiding.
#pragma warning disable 108 // new keyword hiding.
#pragma warning disable 169 // never used.
#pragma warning disable 612 // obsolete.
#pragma warning disable 1591 // Missing XML comment for publicly visible type or member.
#nullable enable

namespace Ralvotor.App.Views
{
    partial class TranscriptView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class TranscriptView_obj85_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ITranscriptView_Bindings
        {
            /// <summary>
            /// ProcessBindings
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                // -1 tells the caller that no later phase is wanted, because this template binds
                // everything in phase 0.
                nextPhase = -1;
                // Phase 0 is the first pass for a container that has been handed an item. It
                // adopts the item as the data root and, once per binding object, detaches the
                // DataContextChanged handler, because from then on updates come through this
                // method.
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // obj85 is a weak reference, so the ReplyText may already be gone, and the
                        // null check covers that case.
                        global::Ralvotor.App.Views.Transcript.ReplyText element85 = obj85.Target as global::Ralvotor.App.Views.Transcript.ReplyText;
                        if (element85 != null)
                        {
                            element85.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    // Marking the object initialized here keeps a later Initialize call from
                    // pushing the same values a second time.
                    initialized = true;
                }
                // The phase becomes a one-bit mask. Phase 0 gives 1, which passes the (1 << 0)
                // test in Update_. Phase 1 gives 2, which passes no test, so no values are pushed
                // but listeners are still re-pointed. An item that is not a TranscriptLine arrives
                // here as null.
                Update_(item as global::Ralvotor.Core.Model.TranscriptLine, 1 << (int)phase);
            }

            /// <summary>
            /// Drops the line's PropertyChanged subscription so a container put back in the pool
            /// stops reacting to the line it last showed. dataRoot itself is left as it was.
            /// </summary>
            public void Recycle()
            {
                this.bindingsTracking.ReleaseAllListeners();
            }

            /// <summary>
            /// Initialize
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Initialize()
            {
                // Pushes values only if neither ProcessBindings nor Update has run since
                // construction or the last StopTracking.
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Update()
            {
                // NOT_PHASED passes every phase test in Update_, so a full refresh from the stored
                // root is done regardless of container phase.
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// StopTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void StopTracking()
            {
                // Clearing initialized after unsubscribing means the next Initialize does a full
                // Update again.
                this.bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            /// <summary>
            /// No element in this template can be unloaded on its own, so every connection id
            /// reaching here is treated as an argument error.
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public bool SetDataRoot(object newDataRoot)
            {
                // The old line's listener is released before the root changes, so the old line's
                // later events cannot reach these elements.
                this.bindingsTracking.ReleaseAllListeners();
                // A null new root leaves the previous dataRoot in place and returns false, which
                // makes DataContextChangedHandler skip its Update. A non-null object of another
                // type sets dataRoot to null and still returns true.
                if (newDataRoot != null)
                {
                    dataRoot = newDataRoot as global::Ralvotor.Core.Model.TranscriptLine;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Update_
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_(global::Ralvotor.Core.Model.TranscriptLine obj, int phase)
            {
                // Moves the PropertyChanged subscription from the current root to obj before
                // values are read. With obj null it only unsubscribes.
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    // The mask passes for the first phase (bit 0), a full Update (NOT_PHASED) or a
                    // property notification (DATA_CHANGED), and fails for later phases.
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Text(obj.Text, phase);
                    }
                }
            }
            /// <summary>
            /// Update_Text
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_Text(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // The weak reference is read again on every push, so a ReplyText that has been
                    // collected quietly receives nothing.
                    global::Ralvotor.App.Views.Transcript.ReplyText element85 = obj85.Target as global::Ralvotor.App.Views.Transcript.ReplyText;
                    if (element85 != null)
                    {
                        global::Ralvotor.App.Views.TranscriptView.XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_ReplyText_Text(element85, obj, null);
                    }
                }
            }

            /// <summary>
            /// Holds the binding object only weakly. The line's PropertyChanged delegate keeps this
            /// tracker alive, and the weak reference keeps that delegate from also keeping the
            /// bindings and their elements alive.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class TranscriptView_obj85_BindingsTracking
            {
                global::System.WeakReference<TranscriptView_obj85_Bindings> weakRefToBindingObj;

                public TranscriptView_obj85_BindingsTracking(TranscriptView_obj85_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<TranscriptView_obj85_Bindings>(obj);
                }

                public TranscriptView_obj85_Bindings TryGetBindingObject()
                {
                    // Returns null once the binding object has been collected, and callers then do
                    // nothing.
                    TranscriptView_obj85_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        // The weak reference is dropped once it is found dead, so later calls skip
                        // TryGetTarget and return null at once.
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners(); // all weak refs are now dead, so clean up any remaining children event listeners
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    TranscriptView_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        // A null or empty property name is the INotifyPropertyChanged way of
                        // saying that every property may have changed, so Text is re-read as the
                        // one bound property.
                        string propName = e.PropertyName;

                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                            {
                                // DATA_CHANGED passes the test in Update_Text, so the new text is
                                // pushed whatever phase the container last went through.
                                bindings.Update_Text((sender as global::Ralvotor.Core.Model.TranscriptLine).Text, DATA_CHANGED);
                            }
                        }
                        else if (propName == "Text")
                        {
                            if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                            {
                                bindings.Update_Text((sender as global::Ralvotor.Core.Model.TranscriptLine).Text, DATA_CHANGED);
                            }
                        }
                    }
                }
                /// <summary>
                /// Unsubscribing before subscribing means that passing the same line twice still
                /// leaves exactly one handler, because the -= removes the first one before the +=
                /// adds it again.
                /// </summary>
                public void UpdateChildListeners_(global::Ralvotor.Core.Model.TranscriptLine obj)
                {
                    TranscriptView_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        // dataRoot is the line that was subscribed last, so this removes the
                        // handler that an earlier call added.
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        // With obj null, the old line stays in dataRoot but is no longer listened
                        // to.
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binding object for a template whose root Grid carries the line in Tag. An HStack is
        /// shown only when the line has images, an ImageLinks lists them, one Run holds the text
        /// and a second Run holds a lead built from Queued and QueuedNote.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private class TranscriptView_obj87_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ITranscriptView_Bindings
        {
            /// <summary>
            /// The line whose values are shown. SetDataRoot sets it, and so does the tracker when
            /// it subscribes to a new line.
            /// </summary>
            private global::Ralvotor.Core.Model.TranscriptLine dataRoot;
            private bool initialized = false;
            /// <summary>
            /// NOT_PHASED and DATA_CHANGED sit in the top two bits, far above the low bits that
            /// phases 0, 1, 2 and so on map to, so the masks can be combined without clashing. 1
            /// &lt;&lt; 31 is int.MinValue, which is negative but still tests correctly with &amp;.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            /// <summary>
            /// The tracker gets this object at construction and keeps it only through a weak
            /// reference.
            /// </summary>
            public TranscriptView_obj87_Bindings()
            {
                this.bindingsTracking = new TranscriptView_obj87_Bindings.TranscriptView_obj87_BindingsTracking(this);
            }

            /// <summary>
            /// Makes sure the DataContextChanged handler is removed at most once, on the first
            /// phase-0 call.
            /// </summary>
            private bool removedDataContextHandler = false;

            /// <summary>
            /// Only the root Grid is held weakly. Every use reads Target and checks for null, while
            /// the child elements are held directly.
            /// </summary>
            private global::System.WeakReference obj87;
            private global::Ralvotor.App.Controls.HStack obj88;
            private global::Ralvotor.App.Views.Transcript.ImageLinks obj89;
            private global::Microsoft.UI.Xaml.Documents.Run obj90;
            private global::Microsoft.UI.Xaml.Documents.Run obj91;
            /// <summary>
            /// Function bindings waiting to run, keyed by name. When Queued and QueuedNote both
            /// change in one pass, the Lead key is set twice but stays one entry, so Ui.Lead runs
            /// once in CompleteUpdate.
            /// </summary>
            private global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();

            private TranscriptView_obj87_BindingsTracking bindingsTracking;

            /// <summary>
            /// Connect
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Connect(int connectionId, object target)
            {
                // Called as the template's elements are created, so each one is stored under its
                // connection id. Ids other than 87 to 91 are ignored.
                switch(connectionId)
                {
                    case 87:
                        this.obj87 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);
                        break;
                    case 88:
                        this.obj88 = (global::Ralvotor.App.Controls.HStack)target;
                        break;
                    case 89:
                        this.obj89 = (global::Ralvotor.App.Views.Transcript.ImageLinks)target;
                        break;
                    case 90:
                        this.obj90 = (global::Microsoft.UI.Xaml.Documents.Run)target;
                        break;
                    case 91:
                        this.obj91 = (global::Microsoft.UI.Xaml.Documents.Run)target;
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// GetBindingConnector
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // This template has no nested binding scopes, so no connector is returned for any
                // element.
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }
            /// <summary>
            /// Used while the Grid's data context, not the list control, supplies the line. Update
            /// runs only when SetDataRoot accepted a non-null value.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }

            /// <summary>
            /// ProcessBinding
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public bool ProcessBinding(uint phase)
            {
                // No phase-by-phase work is done through this entry point, so it reports that
                // nothing remains.
                return false;
            }

            /// <summary>
            /// ProcessBindings
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                // Adapts ContainerContentChanging to the phase method. Because that method always
                // sets -1, the container is never asked back for a later phase.
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void ResetTemplate()
            {
                // Resetting the template only releases listeners, so values already set on the
                // elements stay until the next bind.
                Recycle();
            }
            /// <summary>
            /// ProcessBindings
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                // Same phase handling as the ReplyText binding. Phase 0 adopts the item and
                // detaches the Grid's DataContextChanged handler once.
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // The root Grid is weakly held, so it may have been collected before the
                        // first phase-0 call.
                        global::Microsoft.UI.Xaml.Controls.Grid element87 = obj87.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element87 != null)
                        {
                            element87.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                // For phase 0 the mask is 1, so every value and the Grid's Tag are pushed, and
                // both function bindings are queued and run.
                Update_(item as global::Ralvotor.Core.Model.TranscriptLine, 1 << (int)phase);
            }

            public void Recycle()
            {
                this.bindingsTracking.ReleaseAllListeners();
            }

            /// <summary>
            /// Initialize
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// StopTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void StopTracking()
            {
                // After this the line no longer notifies the elements, and the next Initialize
                // pushes all values again.
                this.bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public bool SetDataRoot(object newDataRoot)
            {
                this.bindingsTracking.ReleaseAllListeners();
                // A null data context is ignored and the current line is kept, so elements keep
                // showing it.
                if (newDataRoot != null)
                {
                    dataRoot = newDataRoot as global::Ralvotor.Core.Model.TranscriptLine;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Returns false when there is no line. The caller then skips the set, and the HStack
            /// keeps whatever visibility it had.
            /// </summary>
            private bool TryGet_HasImages(out bool val)
            {
                global::Ralvotor.Core.Model.TranscriptLine data = null;
                if (TryGet_(out data))
                {
                    if (data != null)
                    {
                        val = data.HasImages;
                        return true;
                    }
                }
                val = default(bool);
                return false;
            }
            /// <summary>
            /// Always succeeds, even when dataRoot is null, so each caller does its own null check
            /// on the result.
            /// </summary>
            private bool TryGet_(out global::Ralvotor.Core.Model.TranscriptLine val)
            {
                val = dataRoot;
                return true;
            }
            private bool TryGet_Queued(out bool val)
            {
                global::Ralvotor.Core.Model.TranscriptLine data = null;
                if (TryGet_(out data))
                {
                    if (data != null)
                    {
                        val = data.Queued;
                        return true;
                    }
                }
                val = default(bool);
                return false;
            }
            /// <summary>
            /// A line with a null QueuedNote still succeeds and passes null on to Ui.Lead.
            /// </summary>
            private bool TryGet_QueuedNote(out string val)
            {
                global::Ralvotor.Core.Model.TranscriptLine data = null;
                if (TryGet_(out data))
                {
                    if (data != null)
                    {
                        val = data.QueuedNote;
                        return true;
                    }
                }
                val = default(string);
                return false;
            }
            /// <summary>
            /// Turns HasImages into a Visibility through Ui.Show for the HStack. The value is
            /// worked out before the phase test, and the test uses the mask CompleteUpdate was
            /// given.
            /// </summary>
            private void Invoke_Ralvotor_App_Support_Ui_M_Show_1960229076(int phase)
            {
                bool val;
                if (TryGet_HasImages(out val))
                {
                    global::Microsoft.UI.Xaml.Visibility p0 = global::Ralvotor.App.Support.Ui.Show(val);
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::Ralvotor.App.Views.TranscriptView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj88, p0);
                    }
                }
            }
            /// <summary>
            /// Needs both inputs. If either read fails, as it does with no line, the lead Run keeps
            /// its previous text.
            /// </summary>
            private void Invoke_Ralvotor_App_Support_Ui_M_Lead_767193578(int phase)
            {
                bool p0;
                string p1;
                if (TryGet_Queued(out p0))
                {
                    if (TryGet_QueuedNote(out p1))
                    {
                        string result = global::Ralvotor.App.Support.Ui.Lead(p0, p1);
                        if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                        {
                            global::Ralvotor.App.Views.TranscriptView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(obj91, result, null);
                        }
                    }
                }
            }
            /// <summary>
            /// Swaps in a fresh dictionary before running the queued delegates, so any function
            /// queued while they run lands in the next batch instead of changing the dictionary
            /// being enumerated.
            /// </summary>
            private void CompleteUpdate(int phase)
            {
                global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> clonedFunctions = PendingFunctionBindings;
                PendingFunctionBindings = new global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();
                foreach (InvokeFunctionDelegate funcDelegate in clonedFunctions.Values)
                {
                    funcDelegate(phase);
                }
            }

            /// <summary>
            /// Update_
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_(global::Ralvotor.Core.Model.TranscriptLine obj, int phase)
            {
                // The listener moves to obj first. Direct setters then push each value, and the
                // setters for Queued, QueuedNote and HasImages queue their function bindings
                // instead of setting anything.
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_HasImages(obj.HasImages, phase);
                        Update_Images(obj.Images, phase);
                        Update_Text(obj.Text, phase);
                        Update_Queued(obj.Queued, phase);
                        Update_QueuedNote(obj.QueuedNote, phase);
                    }
                }
                // The Tag is set only on the first phase or a full Update, never on DATA_CHANGED,
                // since a property notification does not replace the line. With obj null the Tag
                // is set to null.
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element87 = obj87.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                    if (element87 != null)
                    {
                        global::Ralvotor.App.Views.TranscriptView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(element87, obj, null);
                    }
                }
                // Both functions are queued again here even when obj is null. If they were already
                // queued, the same keys are overwritten, so each still runs once below.
                Update_Ralvotor_App_Support_Ui_M_Show_1960229076(phase);
                Update_Ralvotor_App_Support_Ui_M_Lead_767193578(phase);
                // Runs each queued function once, after every plain value has been pushed.
                CompleteUpdate(phase);
            }
            /// <summary>
            /// Update_HasImages
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_HasImages(bool obj, int phase)
            {
                // HasImages is not set on any element directly. It only feeds Ui.Show, so a change
                // just queues that call.
                Update_Ralvotor_App_Support_Ui_M_Show_1960229076(phase);
            }
            /// <summary>
            /// Update_Ralvotor_App_Support_Ui_M_Show_1960229076
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_Ralvotor_App_Support_Ui_M_Show_1960229076(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Show_1960229076"] = (p) => Invoke_Ralvotor_App_Support_Ui_M_Show_1960229076(p);
                }
            }
            /// <summary>
            /// Update_Images
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_Images(global::System.Collections.Generic.IReadOnlyList<global::Ralvotor.Core.Model.ImageAttachment> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // ImageLinks rebuilds its row of links whenever Images changes, so a new list
                    // replaces every link at once.
                    global::Ralvotor.App.Views.TranscriptView.XamlBindingSetters.Set_Ralvotor_App_Views_Transcript_ImageLinks_Images(obj89, obj, null);
                }
            }
            /// <summary>
            /// Update_Text
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_Text(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // obj90 holds the line's text itself, and the Queued lead goes to obj91
                    // through Ui.Lead.
                    global::Ralvotor.App.Views.TranscriptView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Documents_Run_Text(obj90, obj, null);
                }
            }
            /// <summary>
            /// Update_Queued
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_Queued(bool obj, int phase)
            {
                // Queued is one of Ui.Lead's two inputs, so its change re-queues the Lead call
                // rather than setting a value.
                Update_Ralvotor_App_Support_Ui_M_Lead_767193578(phase);
            }
            /// <summary>
            /// Update_QueuedNote
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_QueuedNote(global::System.String obj, int phase)
            {
                // QueuedNote is Lead's other input. A change to either input queues the same
                // single entry.
                Update_Ralvotor_App_Support_Ui_M_Lead_767193578(phase);
            }
            /// <summary>
            /// Update_Ralvotor_App_Support_Ui_M_Lead_767193578
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private void Update_Ralvotor_App_Support_Ui_M_Lead_767193578(int phase)
            {
                // Outside phase 0, a full Update or a notification, nothing is queued, so a
                // later-phase pass leaves the lead Run as it is.
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Ralvotor_App_Support_Ui_M_Lead_767193578"] = (p) => Invoke_Ralvotor_App_Support_Ui_M_Lead_767193578(p);
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class TranscriptView_obj87_BindingsTracking
            {
                global::System.WeakReference<TranscriptView_obj87_Bindings> weakRefToBindingObj;

                public TranscriptView_obj87_BindingsTracking(TranscriptView_obj87_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<TranscriptView_obj87_Bindings>(obj);
                }

                public TranscriptView_obj87_Bindings TryGetBindingObject()
                {
                    TranscriptView_obj87_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners(); // all weak refs are now dead, so clean up any remaining children event listeners
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                /// <summary>
                /// Maps a changed property name to its setter with DATA_CHANGED, then runs any
                /// queued function bindings.
                /// </summary>
                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    TranscriptView_obj87_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;

                        // A null or empty name refreshes all five bound properties. Show and Lead
                        // are each queued once, even though three of these calls queue them.
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                            {
                                bindings.Update_HasImages((sender as global::Ralvotor.Core.Model.TranscriptLine).HasImages, DATA_CHANGED);
                                bindings.Update_Images((sender as global::Ralvotor.Core.Model.TranscriptLine).Images, DATA_CHANGED);
                                bindings.Update_Text((sender as global::Ralvotor.Core.Model.TranscriptLine).Text, DATA_CHANGED);
                                bindings.Update_Queued((sender as global::Ralvotor.Core.Model.TranscriptLine).Queued, DATA_CHANGED);
                                bindings.Update_QueuedNote((sender as global::Ralvotor.Core.Model.TranscriptLine).QueuedNote, DATA_CHANGED);
                            }
                        }
                        else
                        {
                             // Names not bound here fall through to default and change nothing.
                             switch(propName)
                             {
                                case "HasImages":
                                    if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                                    {
                                        bindings.Update_HasImages((sender as global::Ralvotor.Core.Model.TranscriptLine).HasImages, DATA_CHANGED);
                                    }
                                    break;
                                case "Images":
                                    if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                                    {
                                        bindings.Update_Images((sender as global::Ralvotor.Core.Model.TranscriptLine).Images, DATA_CHANGED);
                                    }
                                    break;
                                case "Text":
                                    if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                                    {
                                        bindings.Update_Text((sender as global::Ralvotor.Core.Model.TranscriptLine).Text, DATA_CHANGED);
                                    }
                                    break;
                                case "Queued":
                                    if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                                    {
                                        bindings.Update_Queued((sender as global::Ralvotor.Core.Model.TranscriptLine).Queued, DATA_CHANGED);
                                    }
                                    break;
                                case "QueuedNote":
                                    if (sender as global::Ralvotor.Core.Model.TranscriptLine != null)
                                    {
                                        bindings.Update_QueuedNote((sender as global::Ralvotor.Core.Model.TranscriptLine).QueuedNote, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Runs after every notification. When nothing was queued, as for Images,
                        // Text or an unknown name, the dictionary is empty and no function runs.
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }
                /// <summary>
                /// Same re-pointing as the ReplyText tracker. -= before += keeps one handler even
                /// when the same line is passed again.
                /// </summary>
                public void UpdateChildListeners_(global::Ralvotor.Core.Model.TranscriptLine obj)
                {
                    TranscriptView_obj87_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }

            /// <summary>
            /// Signature of a queued function binding. It takes the phase mask so the setter inside
            /// can apply the same phase test.
            /// </summary>
            private delegate void InvokeFunctionDelegate(int phase);
        }
        /// <summary>
        /// The calls shared by the binding objects of both templates, so they can be started,
        /// refreshed and stopped alike.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
        private interface ITranscriptView_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.0")]
        private interface ITranscriptView_BindingsScopeConnector
        {
            global::System.WeakReference Parent { get; set; }
            bool ContainsElement(int connectionId);
            void RegisterForElementConnection(int connectionId, global::Microsoft.UI.Xaml.Markup.IComponentConnector connector);
        }
    }
}

#pragma warning restore 1591
