namespace qualeza.software
{
	// Raised by MainForm's search with the index of the item just added to Items.
	public delegate void ItemAddedEventHandler( int index );
}
