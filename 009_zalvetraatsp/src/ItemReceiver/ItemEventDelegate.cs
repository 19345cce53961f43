namespace zalvetra.at.sp.ItemReceiver {
  /// <summary>
  /// Callback that receives item event data as an ItemEventArgs.
  /// </summary>
  public delegate void ItemEventDelegate(ItemEventArgs args);
}
