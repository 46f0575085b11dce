using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace BatchLayoutGeneratorPro.Models
{
    /// <summary>
    /// Represents an AutoCAD layout during batch rename/renumber planning.
    /// Encapsulates current state (name, order) and proposed changes with validation.
    /// </summary>
    public sealed class LayoutRenameItem : INotifyPropertyChanged
    {
        /// <summary>
        /// These backing fields exist so SetField can raise PropertyChanged only on a real change.
        /// </summary>
        private string _newName = string.Empty;
        private int _newTabOrder;
        private bool _isValid = true;
        private string _errorMessage = string.Empty;
        private bool _isMarkedForDeletion;

        /// <summary>
        /// Database object ID of the actual AutoCAD layout.
        /// </summary>
        public ObjectId LayoutId { get; }

        /// <summary>
        /// Current (original) layout name.
        /// </summary>
        public string OriginalName { get; }

        /// <summary>
        /// Current (original) tab order position.
        /// </summary>
        public int CurrentTabOrder { get; }

        /// <summary>
        /// Proposed new name (user can edit). Never null.
        /// </summary>
        public string NewName
        {
            get => _newName;
            // Null becomes empty so HasNameChange and validation always compare real strings.
            set => SetField(ref _newName, value ?? string.Empty);
        }

        /// <summary>
        /// Proposed new tab order/position (user can edit).
        /// </summary>
        public int NewTabOrder
        {
            get => _newTabOrder;
            set => SetField(ref _newTabOrder, value);
        }

        /// <summary>
        /// Validation state. False if NewName is invalid.
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
            set => SetField(ref _isValid, value);
        }

        /// <summary>
        /// Human-readable validation error (e.g., "Name cannot contain: \\ / : * ? \" &lt; &gt; |").
        /// Empty when IsValid is true.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            // Null becomes empty, keeping the rule that the message is empty whenever there is no
            // error.
            set => SetField(ref _errorMessage, value ?? string.Empty);
        }

        /// <summary>
        /// Staged for deletion; layout will be removed during the operation.
        /// </summary>
        public bool IsMarkedForDeletion
        {
            // Deleting a layout is independent of rename or reorder; an item can be marked and
            // still carry a changed name.
            get => _isMarkedForDeletion;
            set => SetField(ref _isMarkedForDeletion, value);
        }

        /// <summary>
        /// Indicates whether the tab order has been modified (differs from original).
        /// </summary>
        public bool HasOrderChange => NewTabOrder != CurrentTabOrder;

        /// <summary>
        /// Indicates whether the name has been modified (differs from original).
        /// </summary>
        public bool HasNameChange => !string.Equals(NewName, OriginalName, StringComparison.Ordinal);

        /// <summary>
        /// The original values are read-only, so they remain the baseline that HasNameChange and
        /// HasOrderChange compare against.
        /// </summary>
        public LayoutRenameItem(ObjectId layoutId, string originalName, int currentTabOrder)
        {
            LayoutId = layoutId;
            OriginalName = originalName ?? string.Empty;
            CurrentTabOrder = currentTabOrder;

            // The backing fields are set directly, so no PropertyChanged event is raised during
            // construction.
            _newName = OriginalName;
            _newTabOrder = currentTabOrder;
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Assigning an equal value is a no-op, which keeps bindings from looping on echo
            // updates.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            // HasNameChange and HasOrderChange are derived values that raise no event of their
            // own, so bindings to them are not refreshed.
            OnPropertyChanged(name);
            return true;
        }

        #endregion
    }
}
