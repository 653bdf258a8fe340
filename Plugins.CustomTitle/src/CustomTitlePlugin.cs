/*
 * Keeps the jump-list retriever's enabled flag in step with the global IsEnabled setting by
 * subscribing to setting changes and also applying the current snapshot once during construction.
 * It then makes sure a local rules file exists, seeding it with Resource.EmptyData, and moves an
 * older rules file from the data directory into that place when the older file holds real content.
 * Disposal ends the settings subscription and releases the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
	private readonly CustomTitleRetreiver _customTitleRetreiver;
	private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
	private readonly IDisposable _subscription;

	public CustomTitlePlugin(GlobalAppSettings appSettings,
		JumpListRecentFileRetriever jumpListRecentFileRetriever,
		CustomTitleRetreiver customTitleRetreiver)
	{
		_jumpListRecentFileRetriever = jumpListRecentFileRetriever;
		_customTitleRetreiver = customTitleRetreiver;

		var globalAppSettingsSnapshot = appSettings.GetSnapshot();
		_subscription = appSettings.SafeSubscribe(ConfigureService);
		// Applied directly as well, so the flag is set before any later settings change arrives.
		ConfigureService(globalAppSettingsSnapshot);

		// Seeding the local file first does not block the migration below, which treats a
		// destination holding only EmptyData as replaceable.
		MigrateRulesFile(_customTitleRetreiver.GetLocalRulesFilePath());

		MigrateRulesFile(Path.Combine(globalAppSettingsSnapshot.DataDir(), "Plugins.CustomTitle.json"), _customTitleRetreiver.GetLocalRulesFilePath());
	}

	private void ConfigureService(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot)
	{
		// A missing setting gives null, which GetValueOrDefault turns into false, so the retriever
		// starts disabled.
		var isEnabled = globalAppSettingsSnapshot.Get<bool?>(Setting.IsEnabled);
		_jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
	}

	private void MigrateRulesFile(string oldFilePath, string newFilePath)
	{
		try
		{
			if (File.Exists(oldFilePath))
			{
				// An old file with only the default content carries no rules, so it is deleted
				// instead of moved.
				if (File.ReadAllText(oldFilePath) == Resource.EmptyData)
				{
					File.Delete(oldFilePath);
					return;
				}

				if (File.Exists(newFilePath))
				{
					// An existing destination is replaced only while it still holds the default
					// content; otherwise the old file is left in place.
					if (File.ReadAllText(newFilePath) == Resource.EmptyData)
						File.Delete(newFilePath);
					else
						return;
				}
				else
				{
					EnsureDirectoryExists(newFilePath);
				}

				File.Move(oldFilePath, newFilePath);
			}
		}
		catch (Exception exception)
		{
			// Errors are logged rather than thrown, so a failed migration does not stop plugin
			// construction.
			ApplicationLog.WriteError(exception);
		}
	}

	private void MigrateRulesFile(string filePath)
	{
		try
		{
			if (!File.Exists(filePath))
			{
				EnsureDirectoryExists(filePath);

				File.WriteAllText(filePath, Resource.EmptyData);

				ApplicationLog.WriteInfo("created {0}", filePath);
			}
		}
		catch (Exception exception)
		{
			ApplicationLog.WriteError(exception);
		}
	}

	private static void EnsureDirectoryExists(string filePath)
	{
		var directoryName = Path.GetDirectoryName(filePath);

		if (directoryName is not null && !Directory.Exists(directoryName))
		{
			Directory.CreateDirectory(directoryName);
		}
	}

	public void Dispose()
	{
		_subscription.Dispose();
		_customTitleRetreiver.Dispose();
	}
}
