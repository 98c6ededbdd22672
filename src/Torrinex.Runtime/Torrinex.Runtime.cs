/*
 * Holds PlayFab shop settings read from a JSON text resource, and derives the flags that gate
 * sign-in, cloud inventory and checkout. Each flag combines an enabled switch with account test
 * mode, and Syrinoring.LocalRequested turns inventory and checkout off.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace Torrinex {
  [Serializable]
  public sealed class PlayFabItemMapping {
    public string itemId;
    public string catalogId;
  }
  [Serializable]
  public sealed partial class PlayFabShopSettings {
    public bool enabled;
    public bool purchasesEnabled;
    public string titleId;
    public string sparksItemId;
    public string paidSparksItemId;
    public string walletUrl;
    public string purchaseFunction;
    public string shopFunction;
    public string recoveryEmailTemplateId;
    public PlayFabItemMapping[] items = Array.Empty<PlayFabItemMapping>();
    static PlayFabShopSettings current;
    /// <summary>
    /// Parsed on first access and cached in current, so later calls reuse the same instance.
    /// </summary>
    public static PlayFabShopSettings Current => current ??= JsonUtility.FromJson<PlayFabShopSettings>(Resources.Load<TextAsset>(ResourcePath).text);
    /// <summary>
    /// Needs both the AccountTestTitleId match and AccountTestArgument on the command line.
    /// </summary>
    public bool AccountTestMode => titleId == AccountTestTitleId && Array.IndexOf(Environment.GetCommandLineArgs(), AccountTestArgument) >= 0;
    public bool UseCloudInventory => !Syrinoring.LocalRequested && (enabled || AccountTestMode);
    public bool CheckoutEnabled => !Syrinoring.LocalRequested && (purchasesEnabled || AccountTestMode);
    /// <summary>
    /// titleId must be non-empty hex, so "A1F3" passes but "A1-F3" fails.
    /// </summary>
    public bool CanSignIn => (enabled || AccountTestMode) && !string.IsNullOrEmpty(titleId) && titleId.All(Uri.IsHexDigit);
    /// <summary>
    /// Yields null when items is null or nothing matches; duplicates resolve to the first entry.
    /// </summary>
    public string CatalogId(string itemId) => items?.FirstOrDefault(x => x.itemId == itemId)?.catalogId;
    // Requires distinct item and catalog IDs before enabling Cloud inventory.
    public bool HasInventoryConfiguration =>
      !string.IsNullOrEmpty(sparksItemId) &&
      sparksItemId != paidSparksItemId &&
      items != null && items.Length > 0 &&
      items.All(i => !string.IsNullOrEmpty(i.itemId) && !string.IsNullOrEmpty(i.catalogId) && i.catalogId != sparksItemId) &&
      items.Select(i => i.itemId).Distinct().Count() == items.Length &&
      items.Select(i => i.catalogId).Distinct().Count() == items.Length;
  }
}
