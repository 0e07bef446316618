namespace Wave
{
    using System;
    using Comparator;

    /// <summary>
    /// Represents a result from an ABX test
    /// </summary>
    public class ABXResult
    {
        /// <summary>
        /// The user's selection
        /// </summary>
        public int userSelection;

        /// <summary>
        /// The actual A, B, C, or X in the test
        /// </summary>
        public int actualSelection;

        /// <summary>
        /// If the <see cref="userSelection"/> does not match the <see cref="actualSelection"/>, then this value contains the
        /// actual A, B, C or X selection instead
        /// </summary>
        public int actualSecondary;

        /// <summary>
        /// Time the test started
        /// </summary>
        public DateTime tmStarted;

        /// <summary>
        /// Time the test ended
        /// </summary>
        public DateTime tmEnded;

        /// <summary>
        /// Gets or sets the type of ABX test
        /// </summary>
        public TestType type { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates if the user was correct or not
        /// </summary>
        public bool correct { get; set; }
    }
}
