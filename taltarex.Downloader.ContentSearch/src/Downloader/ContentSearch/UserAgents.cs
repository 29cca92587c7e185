/*
 * Picks one browser identification string at random from either of two fixed lists, one desktop
 * and one mobile. Each public method builds a new Random, stores it in the shared static field,
 * then uses it to draw an index into its own list. No call order is needed, and the two methods
 * share nothing but that field, which each call overwrites.
 */
using System;


namespace taltarex.Downloader.ContentSearch
{
   public class UserAgents
   {
      /// <summary>
      /// Ten desktop strings, so Next(0, 10) yields indexes 0 to 9.
      /// </summary>
      private static readonly string[] UserAgent = new string[] {"Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)", 
      "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.11 (KHTML, like Gecko) Chrome/23.0.1271.97 Safari/537.11", 
      "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:15.0) Gecko/20100101 Firefox/15.0.1", 
      "Opera/9.80 (Windows NT 6.1; WOW64) Presto/2.12.388 Version/12.12", 
      "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/534.57.2 (KHTML, like Gecko) Version/5.1.7 Safari/534.57.2", 
      "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/5.0)", 
      "Mozilla/5.0 (Windows NT 5.1) AppleWebKit/537.11 (KHTML, like Gecko) Chrome/23.0.1271.97 Safari/537.11", 
      "Mozilla/4.0 (Windows NT 5.2; WOW64; rv:15.0) Gecko/20100101 Firefox/15.0.1", 
      "Opera/9.55 (Windows NT 5.1) Presto/2.12.388 Version/12.11", 
      "Mozilla/5.0 (Windows NT 5.1; WOW64) AppleWebKit/534.57.2 (KHTML, like Gecko) Version/3.1.7 Safari/534.57.2"};

      /// <summary>
      /// Seven mobile strings, so positions run from 0 to 6.
      /// </summary>
      private static readonly string[] UserAgentMobile = new string[] {"Mozilla/5.0 (Linux; U; Android 2.1-update1; ru-ru; Desire_A8181 Build/ERE27) Mobile Safari/530.1", 
      "Mozilla/5.0 (iPod; U; CPU iPhone OS 3_1_3 like Mac OS X; ru-ru) Mobile/7E18 Safari/528.1",
      "Mozilla/5.0 (iPhone; U; CPU like Mac OS X; ru-ru) Mobile/4A102 Safari/419.3",
      "Mozilla/5.0 (Linux; U; Android 1.5; es-es; HTC Magic Build/C) Mobile Safari/525.2", 
      "HTC_Touch_Viva_T2223 Opera/9.5 (Windows NT 5.1; U; ru)", 
      "Mozilla/4.0 (compatible; MSIE 6.0; Symbian OS; Nokia N70/2.0 7185) Opera 8.51", 
      "Opera/9.8 (Windows Mobile; WCE; Opera Mobi/WMD-50430; U; ru)"
      };
      
      
      /// <summary>
      /// Both methods replace this on every call, and nothing locks it when several threads call at
      /// once.
      /// </summary>
      private static System.Random _random;

      public static string GetRandomUserAgents()
         {
         // A new Random is made per call from the clock seed, so calls close together can return
         // the same entry.
         _random = new System.Random();
			// The upper bound is exclusive, so pos always falls inside the array.
			int pos = _random.Next(0, UserAgent.Length);
			return UserAgent[pos];
			}

      public static string GetRandomUserAgentsMobile()
         {
         // Same clock-seeded Random as the desktop list, with the same repeat behaviour.
         _random = new System.Random();
			int pos = _random.Next(0, UserAgentMobile.Length);
			// For example, pos 4 returns the fifth entry, the HTC string.
			return UserAgentMobile[pos];
			}
   }
}
