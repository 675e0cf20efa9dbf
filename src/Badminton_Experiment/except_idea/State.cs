namespace Unity.MLAgentsExamples
{
    /// <summary>
    /// States of the game.
    /// </summary>
    internal enum State
    {
        /// <summary>
        /// Internal state, when the game field is being initialized.
        /// </summary>
        Invalid = -1,

        /// <summary>
        /// The state where we look for matches in the game field.
        /// </summary>
        FindMatches = 0,

        /// <summary>
        /// The state where we clear all matched items.
        /// </summary>
        ClearMatched,

        /// <summary>
        /// The state where we drop items to fill empty space.
        /// </summary>
        Drop,

        /// <summary>
        /// The state where we create new items instead of empty space.
        /// </summary>
        FillEmpty,

        /// <summary>
        /// The state where we wait for the player to make a move.
        /// </summary>
        WaitForMove,
    }
}
