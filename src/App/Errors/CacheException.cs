/*
 * defines an application exception that carries only a message string
 */
namespace App.Errors {
	public class CacheException:System.ApplicationException {
		public CacheException(string aa):base(aa) { }
	}
}
