/*
 * Base for change listeners: holds a cancellation source that StopAsync cancels, a given or
 * generated identifier, and a Path built from path and id.
 */
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Database.MongoCast
{
	public abstract partial class MongoWatcherBase : IChangeListener
	{
		protected MongoWatcherBase(string identifier)
		{
			_cts = new CancellationTokenSource();

			if(string.IsNullOrEmpty(identifier))
			{
				_identifier = $"server#{++_count}";
			}
			else
			{
				_identifier = identifier;
			}
		}

		public string Identifier => _identifier;

		public async Task StopAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			_cts.Cancel(true);
		}

		public string Path
		{
			// For example, path "users" with id "42" gives "users/42".
			get => _id == null ? _path : $"{_path}/{_id}";
		}
	}
}
