namespace IPod {
	// The orders of the master playlist's library indices
	internal enum IndexType {
		Song = 0x03,
		Album = 0x04,
		Artist = 0x05,
		Genre = 0x07,
		Composer = 0x12
	}
}
