/*
 * A view model for one prompt card, bound to the UI through INotifyPropertyChanged. The stored
 * prompt data are plain auto-properties that raise no notifications. The card flags (default,
 * active, icon, editable, preview-only, locked, expanded) use backing fields and raise
 * PropertyChanged when they change. Expanding a card passes the card itself to CollapseOthers, so
 * the owner can close the other cards.
 */
using System;
using System.ComponentModel;

namespace FendaNo.Model
{
    public class UserPromptViewModel : INotifyPropertyChanged
    {
        #region Extra fields (for UI purpose)

        private bool _isDefaultPrompt;

        private bool _isActive;

        private string _iconPath;

        private bool _isEditable;

        private bool _showOnlyPreview;

        private bool _isProLocked;

        private bool _isExpanded;

        #endregion

        #region Original fields

        public int Id { get; set; }
        public int? SysPromptId { get; set; }
        public string PromptTitle { get; set; } = string.Empty;
        public string PromptText { get; set; } = string.Empty;
        public string PromptDispText { get; set; } = string.Empty;
        public string GPTModel { get; set; } = string.Empty;
        /// <summary>
        /// This flag is nullable but starts as false rather than null.
        /// </summary>
        public bool? DefaultMarkAcrossDevice { get; set; } = false;
        public bool IsDefaultPrompt
        {
            get => _isDefaultPrompt;
            set
            {
                // The equality check skips the event when the value does not change, so bound
                // controls do not refresh for nothing; the other flag setters follow the same
                // pattern.
                if (_isDefaultPrompt != value)
                {
                    _isDefaultPrompt = value;
                    OnPropertyChanged(nameof(IsDefaultPrompt));
                }
            }
        }
        /// <summary>
        /// This flag has no initializer, so it starts as null, unlike DefaultMarkAcrossDevice.
        /// </summary>
        public bool? IsSystemGenerated { get; set; }
        public string LastModifyDate { get; set; }
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        public string IconPath
        {
            get => _iconPath;
            // Unlike the other setters, IconPath raises PropertyChanged on every assignment, even
            // when the value is the same.
            set { _iconPath = value; OnPropertyChanged(nameof(IconPath)); }
        }

        public bool IsEditable
        {
            get => _isEditable;
            set
            {
                if (_isEditable != value)
                {
                    _isEditable = value;
                    OnPropertyChanged(nameof(IsEditable));
                }
            }
        }

        public bool ShowOnlyPreview
        {
            get => _showOnlyPreview;
            set
            {
                if (_showOnlyPreview != value)
                {
                    _showOnlyPreview = value;
                    OnPropertyChanged(nameof(ShowOnlyPreview));
                }
            }
        }

        public bool IsProLocked
        {
            get => _isProLocked;
            set
            {
                if (_isProLocked != value)
                {
                    _isProLocked = value;
                    OnPropertyChanged(nameof(IsProLocked));
                }
            }
        }

        public int OrdNo { get; set; }
        public int SeqNo { get; set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                    // Only a change to true calls the callback. If the callback sets IsExpanded
                    // false on the other cards, those are changes to false and do not call it
                    // again, so no loop forms.
                    if (_isExpanded)
                        CollapseOthers?.Invoke(this);
                }
            }
        }

        // Callback to collapse other cards
        public Action<UserPromptViewModel> CollapseOthers { get; set; }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call skips raising the event when nothing is subscribed.
        /// </summary>
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
