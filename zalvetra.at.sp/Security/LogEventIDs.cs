/*
 * Numeric event identifiers grouped by range. General is 1, feature events use 2 to 5, item events
 * use 11 to 20, and Other is 100.
 */
namespace zalvetra.at.sp.Security {
  public enum LogEventIDs {
    General = 1,
    FeatureActivated = 2,
    FeatureDeactivating = 3,
    FeatureInstalled = 4,
    FeatureUninstalling = 5,
    ItemAdding = 11,
    ItemAdded = 12,
    ItemUpdating = 13,
    ItemUpdated = 14,
    ItemDeleting = 15,
    ItemDeleted = 16,
    ItemCheckingIn = 17,
    ItemCheckingOut = 18,
    ItemCheckedIn = 19,
    ItemCheckedOut = 20,
    Other = 100
  }
}
