/*
 * Describes a keyboard shortcut made of any set of Alt, Ctrl and Shift plus at most one regular
 * key. The keys are given directly or parsed from text such as "ctrl+shift+g", and ShortcutPressed
 * tests them against Unity's Input state, meant to be polled each frame.
 */
using System;
using System.Linq;
using UnityEngine;

namespace UtilStuff
{
	public class Shortcut
	{
		private readonly KeyCode key;
		private readonly bool useAlt, useCtrl, useShift;

		/// <summary>
		/// KeyCode.None is the default value, so it means no regular key.
		/// </summary>
		private bool UseNormalKey => key != default;

		private bool ShortcutIsValid => useAlt || useCtrl || useShift || UseNormalKey;
		
		public bool IsActive { get; set; } = true;

		public bool ShortcutPressed()
		{
			if (!IsActive) { return false; }
			// A regular key fires only on the frame it goes down; a shortcut with no key and no
			// modifiers never fires.
			if ((UseNormalKey && !Input.GetKeyDown(key)) || !ShortcutIsValid)
			{
				return false;
			}

			// Each modifier must match exactly, so Ctrl+G does not fire while Shift is also held.
			bool alt = useAlt == (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
			bool ctrl = useCtrl == (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
			bool shift = useShift == (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

			if (!(alt && ctrl && shift))
			{
				return false;
			}

			if (UseNormalKey)
			{
				return true;
			}

			//If there's no regular key then at least one of the modifier keys should be pressed as well for the shortcut to succeed
			return Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt) ||
					Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl) ||
					Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift);
		}

		public Shortcut(string shortcutString = null, bool _useAlt = false, bool _useCtrl = false, bool _useShift = false, KeyCode _regularKey = KeyCode.None, bool _enabled = true)
		{
			if (string.IsNullOrEmpty(shortcutString))
			{
				useAlt = _useAlt;
				useCtrl = _useCtrl;
				useShift = _useShift;
				key = _regularKey;
				IsActive = _enabled;
				return;
			}
			try
			{
				var altList = new[] { "alt", "rightalt", "leftalt", "altgr" };
				var ctrlList = new[] { "ctrl", "rightctrl", "leftctrl", "control", "command" };
				var shiftList = new[] { "shift", "rightshift", "leftshift" };

				var separators = new[] { ' ', ',', '+', '-', '\t' };
				// Empty pieces from neighbouring separators, as in "ctrl + g", are left out.
				var keys = shortcutString.ToLower().Split(separators, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

				useAlt = keys.Any(key => altList.Contains(key));
				useCtrl = keys.Any(key => ctrlList.Contains(key));
				useShift = keys.Any(key => shiftList.Contains(key));

				// The first token that is not a modifier name becomes the regular key; any later
				// ones are ignored.
				string keyString = keys.FirstOrDefault(key => !altList.Contains(key) && !ctrlList.Contains(key) && !shiftList.Contains(key));
				IsActive = _enabled;
				// With no regular key the shortcut stays modifier-only.
				if (string.IsNullOrEmpty(keyString)) { return; }

				// Matched case-insensitively against KeyCode names, so "g" gives KeyCode.G. An
				// unknown name leaves KeyCode.None, which makes the shortcut modifier-only.
				key = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().FirstOrDefault(keyCode => keyCode.ToString().ToLower() == keyString);
			}
			catch (Exception e)
			{
				// Any parse error falls back to the explicit parameters.
				useAlt = _useAlt;
				useCtrl = _useCtrl;
				useShift = _useShift;
				key = _regularKey;
				IsActive = _enabled;
				Util.Log($"Failed to read shortcut from text ({shortcutString})!", e);
			}
		}
	}
}
