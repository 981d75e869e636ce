/*
 * Works with the optional UIFramework mod only through reflection, so no code here binds to its
 * types at compile time. The dropdown and slider builders find its loaded assembly by name and
 * create its descriptor objects as preference validators. They return null when the assembly is
 * absent, or log a warning and return null when a member does not match. Register passes the
 * categories to RegisterMelon and subscribes onSaved to the returned model's OnModSaved event.
 */
using MelonLoader;
using MelonLoader.Preferences;
using System.Collections;
using System.Reflection;

namespace RumbleFlightTrainer;

internal static class TrainerSettingsMenu
{
	/// <summary>
	/// The descriptor instance is the validator. The returned SetItems builds a List of
	/// DropdownItem from (name, value) pairs, as the callers pass them, and passes it to
	/// SetDropdownItems; it can be called later to replace the options. The initial items are
	/// applied before returning.
	/// </summary>
	public static (ValueValidator Validator, Action<IEnumerable<(string Name, string Value)>> SetItems)? CreateDropdown(IEnumerable<(string Name, string Value)> items, MelonLogger.Instance logger)
	{
		var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "UIFramework");
		if (assembly is null)
			return null;

		try
		{
			var descriptorType = assembly.GetType("UIFramework.UiExtensions.DynamicDropdownDescriptor", throwOnError: true)!;
			var itemType = assembly.GetType("UIFramework.UiExtensions.DropdownItem", throwOnError: true)!;
			var listType = typeof(List<>).MakeGenericType(itemType);
			var setItems = descriptorType.GetMethod("SetDropdownItems", [listType])!;
			var validator = (ValueValidator)Activator.CreateInstance(descriptorType)!;

			void SetItems(IEnumerable<(string Name, string Value)> options)
			{
				var list = (IList)Activator.CreateInstance(listType)!;
				foreach (var (name, value) in options)
					list.Add(Activator.CreateInstance(itemType, name, value));
				setItems.Invoke(validator, [list]);
			}

			SetItems(items);
			return (validator, SetItems);
		}
		catch (Exception ex)
		{
			logger.Warning($"Could not configure a UIFramework dropdown: {ex.GetBaseException().Message}");
			return null;
		}
	}

	/// <summary>
	/// Copies the setting's Minimum, Maximum and the decimal places onto the slider descriptor.
	/// </summary>
	public static ValueValidator? CreateSlider(HudFloatSetting range, int decimalPlaces, MelonLogger.Instance logger)
	{
		var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "UIFramework");
		if (assembly is null)
			return null;

		try
		{
			var descriptorType = assembly.GetType("UIFramework.UiExtensions.SliderDescriptor", throwOnError: true)!;
			var descriptor = (ValueValidator)Activator.CreateInstance(descriptorType)!;
			descriptorType.GetProperty("Min")!.SetValue(descriptor, range.Minimum);
			descriptorType.GetProperty("Max")!.SetValue(descriptor, range.Maximum);
			descriptorType.GetProperty("DecimalPlaces")!.SetValue(descriptor, decimalPlaces);
			return descriptor;
		}
		catch (Exception ex)
		{
			logger.Warning($"Could not configure a UIFramework slider: {ex.GetBaseException().Message}");
			return null;
		}
	}

	public static Action? Register(TrainerMod trainer, MelonPreferences_Category[] categories, Action onSaved)
	{
		// Unlike the builders, this looks up UIFramework among registered melons, not among loaded
		// assemblies.
		var melon = MelonBase.RegisteredMelons.FirstOrDefault(mod => mod.Info.Name == "UIFramework");
		if (melon is null)
			return null;

		try
		{
			var uiType = melon.MelonAssembly.Assembly.GetType("UIFramework.UI", throwOnError: true)!;
			var registerMethod = uiType.GetMethod("RegisterMelon", [typeof(MelonBase), typeof(MelonPreferences_Category[])]) ?? throw new MissingMethodException(uiType.FullName, "RegisterMelon");
			// The event is looked up on RegisterMelon's return type before the call, so a missing
			// event throws before anything is registered.
			var savedEvent = registerMethod.ReturnType.GetEvent("OnModSaved") ?? throw new MissingMemberException(registerMethod.ReturnType.FullName, "OnModSaved");
			var model = registerMethod.Invoke(null, [trainer, categories]);
			savedEvent.AddEventHandler(model, onSaved);
			TrainerLog.Info($"Registered {categories.Length} settings tabs with UIFramework.");
			// The caller keeps this action to detach onSaved from the same model.
			return () => savedEvent.RemoveEventHandler(model, onSaved);
		}
		catch (Exception ex)
		{
			trainer.LoggerInstance.Warning($"Could not register the UIFramework menu: {ex.GetBaseException().Message}");
			return null;
		}
	}
}
