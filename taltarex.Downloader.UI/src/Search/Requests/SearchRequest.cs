/*
 * Tracks whether a search request is waiting or running, for UI binding, and passes its outcomes
 * to subscribers. Enqueue, Dequeue, StartProcessing and EndProcessing set two flags, and each flag
 * raises PropertyChanged only when its value changes. The NotifyOn methods leave both flags alone,
 * so callers pair them with the state methods themselves.
 */
using taltarex.Tools;
using System;
using System.ComponentModel;
namespace taltarex.Downloader.UI.Search.Requests
{
	public class SearchRequest : INotifyPropertyChanged
	{
		private bool _isProcessing;
		private bool _isQueued;
		public bool IsProcessing
		{
			get
			{
				return this._isProcessing;
			}
			private set
			{
				// Skipping equal values avoids redundant notifications; calling Enqueue twice
				// raises IsQueued once.
				if (this._isProcessing == value)
				{
					return;
				}
				this._isProcessing = value;
				this.NotifyPropertyChanged("IsProcessing");
			}
		}
		public bool IsQueued
		{
			get
			{
				return this._isQueued;
			}
			private set
			{
				if (this._isQueued == value)
				{
					return;
				}
				this._isQueued = value;
				this.NotifyPropertyChanged("IsQueued");
			}
		}
		public event GenericEventHandler<SearchRequest, bool> Completed;
		public event GenericEventHandler<SearchRequest> Cancelled;
		public event GenericEventHandler<SearchRequest> Dequeued;
		public event GenericEventHandler<SearchRequest, Exception> ErrorOccurred;
		public event PropertyChangedEventHandler PropertyChanged;
		public void Enqueue()
		{
			this.IsQueued = true;
		}
		public void Dequeue()
		{
			this.IsQueued = false;
		}
		public void StartProcessing()
		{
			// IsQueued is cleared before IsProcessing is set, so listeners see the request leave
			// the queue before it starts running.
			this.IsQueued = false;
			this.IsProcessing = true;
		}
		public void EndProcessing()
		{
			// Both flags end false whatever the prior state, returning the request to idle.
			this.IsQueued = false;
			this.IsProcessing = false;
		}
		public void NotifyOnCompleted(bool hasMoreResults)
		{
			EventsHelper.Raise<SearchRequest, bool>(this.Completed, this, hasMoreResults);
		}
		public void NotifyOnCancelled()
		{
			EventsHelper.Raise<SearchRequest>(this.Cancelled, this);
		}
		/// <summary>
		/// Raising Dequeued does not clear IsQueued; Dequeue does that.
		/// </summary>
		public void NotifyOnDequeued()
		{
			EventsHelper.Raise<SearchRequest>(this.Dequeued, this);
		}
		public void NotifyOnErrorOccurred(Exception exception)
		{
			EventsHelper.Raise<SearchRequest, Exception>(this.ErrorOccurred, this, exception);
		}
		protected void NotifyPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
