/*
 * Exposes one lazily created provider each for IModelsDataClient and IModelDataClient, built on
 * first access by double-checked locking on _lockObject.
 */
using Autodesk.C4R.Model.Client;

namespace RSCloudClient.ModelPermission;

public class ModelsDataClientProvider : ModelClientProvider<IModelsDataClient>
{
	private static ModelsDataClientProvider _instance;
	public static ModelsDataClientProvider Instance
	{
		get
		{
			// The outer check skips the lock once the instance exists; the inner check stops a
			// thread that waited on the lock from creating a second instance.
			if (_instance == null)
			{
				lock (_lockObject)
				{
					if (_instance == null)
					{
						_instance = new ModelsDataClientProvider();
					}
				}
			}
			return _instance;
		}
	}
}
public class ModelDataClientProvider : ModelClientProvider<IModelDataClient>
{
	private static ModelDataClientProvider _instance;
	public static ModelDataClientProvider Instance
	{
		get
		{
			// Same double-checked pattern as ModelsDataClientProvider.Instance.
			if (_instance == null)
			{
				lock (_lockObject)
				{
					if (_instance == null)
					{
						_instance = new ModelDataClientProvider();
					}
				}
			}
			return _instance;
		}
	}
}
