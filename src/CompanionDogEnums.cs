/*
 * Names the modes, life states, rest poses, combat stances, habits, follow spacing and speech
 * levels that the companion code switches between.
 */
namespace ValheimAICompanion
{
    public enum DogMode { Follow, Stay, Hunt, Gather, Kennel, Guard, Home, Away, Fish }
    public enum DogLifeState { Alive, Downed, WaitingDawn }
    internal enum DogRestPose { Standing, Sitting, Sleeping }
    public enum CompanionMode { Stay, Follow, Guard }
    public enum DogCombatStance { Passive, Defensive, Aggressive }
    internal enum DogHabit { None, MoonHowl, Sniff, Listen }
    public enum HatiFollowSpacing { Close, Normal, Free }
    public enum HatiSpeech { Occasional, Events, Quiet }
}
