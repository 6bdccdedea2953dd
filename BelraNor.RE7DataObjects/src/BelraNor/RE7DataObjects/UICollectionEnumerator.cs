/*
 * Base enumerator that walks an IBBUICollection by integer position and turns each data object
 * into a T through the subclass's CreateObjectWrapper. MoveNext advances the position before
 * checking it against a cached count, so items are read at positions 1 through Count.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects
{
    internal abstract class UICollectionEnumerator<T> : IEnumerator<T>
    {
        IBBUICollection _uiCollection;
        int _position;
        /// <summary>
        /// -1 means the count is not read yet; Count fills it on first use, and Reset clears it.
        /// </summary>
        int _count = -1;

        internal UICollectionEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext)
        {
            _uiCollection = uiCollection;
            SessionContext = sessionContext;
        }

        #region IEnumerator<T> Members

        public T Current
        {
            get 
            { 
                // If the collection rejects the index, this throws InvalidOperationException, as
                // IEnumerator expects for Current outside the sequence.
                try
                {
                    if (_uiCollection[_position] == null)
                        return default(T);
                    return CreateObjectWrapper(_uiCollection[_position]);
                } 
                catch (IndexOutOfRangeException) { throw new InvalidOperationException(); } 
            }
        }

        public bool MoveNext()
        {
            _position++;
            // With a Count of 3, calls return true at positions 1, 2 and 3, and false at 4.
            return (_position <= Count);
        }

        public void Reset() { _position = 0; _count = -1; }

        protected abstract T CreateObjectWrapper(IBBDataObject dataObject);
        #endregion

        #region IEnumerator Members

        object IEnumerator.Current { get { return Current; } }
        #endregion

        #region IDisposable Members

        public void Dispose() { }
        #endregion

        protected IBBSessionContext SessionContext { get; set; }

        #region Private Members

        int Count
        {
            get
            {
                if (_count < 0)
                    _count = _uiCollection.Count;
                return _count;
            }
        }
        #endregion

    }
}
