namespace FarLands
{
    /// <summary>
    /// How far the game's own particle mist reaches: its largest distance, or 270 m while there is
    /// none or it gives no distance.
    /// </summary>
    internal sealed class GameMistReach
    {
        public const float Default = 270f;

        public float Reach { get; private set; } = Default;

        public void Update(ParticleMist game)
        {
            Reach = game != null && game.m_maxDistance > 0f ? game.m_maxDistance : Default;
        }
    }
}
