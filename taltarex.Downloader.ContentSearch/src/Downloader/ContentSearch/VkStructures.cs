/*
 * Holds track search results and a comparer that treats two entries as equal when their durations
 * match and their artist and title match ignoring case. Also holds a small record with a null
 * count, a lock time and a lock flag.
 */
using System;
using System.Collections.Generic;

namespace taltarex.Downloader.ContentSearch
	  {
	  public class VkEntry
			{
		   public string TrackName
			  {
			  get;
			  set;
			  }

		   public string ArtistName
			  {
			  get;
			  set;
			  }

		   public long Duration
			  {
			  get;
			  set;
			  }

		   public string Url
			  {
			  get;
			  set;
			  }

		   public double DurationNorm
			  {
			  get;
			  set;
			  }

		   public double TotalMetric
			  {
			  get;
			  set;
			  }
			}

	  public class VkEntryComparer : IEqualityComparer<VkEntry> {

	  #region IEqualityComparer<VkEntry> Members
	  /// <summary>
	  /// Two nulls compare equal, but a single null entry throws.
	  /// </summary>
	  public bool Equals(VkEntry x, VkEntry y) {
		 if (Object.ReferenceEquals(x, y)) {
			return true;
		 }
       // Entries count as duplicates when their lengths are equal and artist and title both
       // match, ignoring case. Null names throw here.
       if (x.Duration == y.Duration && x.ArtistName.ToUpper() == y.ArtistName.ToUpper() && x.TrackName.ToUpper() == y.TrackName.ToUpper())
          return true;

       return false;
	  }
	  /// <summary>
	  /// Upper-cases the same fields that Equals compares, so equal entries hash alike. Because XOR
	  /// is symmetric, swapping artist and title gives the same hash.
	  /// </summary>
	  public int GetHashCode(VkEntry obj) {
       return obj.TrackName.ToUpper().GetHashCode() ^ obj.ArtistName.ToUpper().GetHashCode() ^ obj.Duration.GetHashCode();
	  }
	  #endregion
   }

   internal class AccessTokenEntry
      {
      internal int CountNull { get; set; }
      internal DateTime LockTime { get; set; }
      internal bool IsLocked { get; set; }
      }
	  }
