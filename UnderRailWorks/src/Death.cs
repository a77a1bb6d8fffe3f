/*
 * Event payloads handed to mod handlers. Their constructors and setters are internal, so only this
 * assembly creates and fills them.
 */
namespace UnderRailWorks {
	/// <summary>
	/// A character's health ran out - damage-driven death. Cancel to leave
	/// them standing.
	/// </summary>
	public sealed class DeathAttempt : Cancellable {
		internal DeathAttempt() { }

		public Character Character {
			get;
			internal set;
		}

		/// <summary>
		/// Null when the killing blow's source matches no character.
		/// </summary>
		public Character Killer {
			get;
			internal set;
		}
	}

	/// <summary>
	/// A character has died.
	/// </summary>
	public sealed class Death {
		internal Death() { }

		public Character Character {
			get;
			internal set;
		}

		public Character Killer {
			get;
			internal set;
		}
	}

	/// <summary>
	/// The game is about to present the game-over screen. Cancel to skip it.
	/// </summary>
	public sealed class GameOverAttempt : Cancellable {
		internal GameOverAttempt() { }

		/// <summary>
		/// Null when no victim was recorded before the game-over screen.
		/// </summary>
		public Character Character {
			get;
			internal set;
		}
	}
}
