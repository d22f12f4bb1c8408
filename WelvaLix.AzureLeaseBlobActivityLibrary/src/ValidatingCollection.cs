using System;
using System.Collections.ObjectModel;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    /// <summary>
    /// A collection that hands every item that is added or set to OnAddValidationCallback first,
    /// so that the callback can refuse it by throwing.
    /// </summary>
    public class ValidatingCollection<T> : Collection<T>
    {
        public Action<T> OnAddValidationCallback { get; set; }

        protected override void InsertItem(int index, T item)
        {
            OnAddValidationCallback?.Invoke(item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            OnAddValidationCallback?.Invoke(item);
            base.SetItem(index, item);
        }
    }
}
