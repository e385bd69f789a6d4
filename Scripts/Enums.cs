/// <summary>
/// Declares plain enums for grid directions and corners on the XZ plane, axes, game modes and
/// sprite names. GameModeType has aliases, so several names share one integer value and are equal
/// when compared.
/// </summary>
public enum DirectionsWithCornersXZ
{
    /// <summary>
    /// The declared order puts Bottom before BottomLeft, so the values run 0 to 7 in this order
    /// rather than row by row.
    /// </summary>
    TopLeft, Top, TopRight, Left, Right, Bottom, BottomLeft, BottomRight
}
public enum CornersXZ
{
    TopLeft, TopRight, BottomLeft, BottomRight
}
public enum Axis
{
    /// <summary>
    /// None comes last, with the value 3.
    /// </summary>
    X, Y, Z, None
}

public enum GameModeType
{
    None,
    Companion,
    Generation,
    Game,
    Dating,
    MainMenu,
    Remote,
    RPG,
    World,
    // The game sets LOADING from the companion's entry on through a game's load, and LOADED while the game is played;
    // its readers read those modes under these names.
    LOADING = Companion,
    /// <summary>
    /// Conjuring and Forge equal Companion (1), and Gameplay and RegularGame equal Game (3), so a
    /// switch cannot give them separate cases.
    /// </summary>
    Conjuring = Companion,
    Forge = Companion,
    LOADED = Game,
    Gameplay = Game,
    RegularGame = Game
}

public enum InspirationSpriteNames
{
    /// <summary>
    /// Values follow declaration order, so inserting a name shifts every later value.
    /// </summary>
    airplane, alien, anchor, arrows_counter_clockwise, arrows_left_right,
    baby_carriage, barbell, basketball, beer_stein, bicycle,
    binoculars, boat, bomb, bone, book_open_user,
    building, butterfly, cactus, cake, campfire,
    car, castle_turret, cat, chat, chat_circle,
    chat_teardrop, chat_text, check_circle, cheers, city,
    coins, compass, cowboy_hat, crosshair, crown,
    crown_simple, devices, diamond, dice_six, dog,
    ear, factory, film_slate, flag_banner, flag_checkered,
    flame, flying_saucer, football, game_controller, ghost,
    globe, guitar, hamburger, hand_heart, handshake,
    headphones, heart, heart_break, horse, hourglass,
    house, ice_cream, infinity, island, key,
    lightbulb, lighthouse, lightning, link, link_simple,
    lock_key, lock_open, magic_wand, map_pin, map_trifold,
    mask_happy, mask_sad, medal, meteor, moon,
    mountains, planet, puzzle_piece, rabbit, rainbow,
    road_horizon, robot, rocket, scroll, share_network,
    shield, shooting_star, skull, smiley, smiley_meh,
    smiley_melting, smiley_wink, sparkle, star, star_and_crescent,
    star_four, stethoscope, sun, sword, target,
    tent, train, treasure_chest, tree, tree_palm,
    trophy, umbrella, user, users_three, virus,
    wheelchair, wrench, yin_yang
}
