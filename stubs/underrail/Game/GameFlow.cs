/*
 * Stand-in for the game's workflow runner (not the real game): the d4m service the game registers.
 * It runs each workflow it is handed (TimelapseWorkflows) at once:
 *   Startup, QuitToMainMenu: no game is played any more; the main menu shows.
 *   MainMenu_NewGame: back to the main menu from the new game's screens (the new game's state stays).
 *   CharacterCreation: character creation (h1) over the new game's state.
 *   NewGame_Start: the new game starts: made from the state its screens set up, if they did
 *     (d6f.arf), the player enters the world map's first zone, the game screen shows, and the
 *     store hears of it (an achievement).
 *   MainMenu_SelectSaveGame, MainMenu_SelectLoadGameSaveFileWhilePaused: the save the first
 *     argument is (its a3r header) is loaded and the game screen shows.
 */
using TimelapseVertigo.Common;

public class GameFlow : d4m
{
    public void avp(dla request)
    {
        var game = (d6f)bpo.GetServiceOrThrow<cnk>();
        switch (request.a())
        {
            case TimelapseWorkflows.Startup:
            case TimelapseWorkflows.QuitToMainMenu:
                game.b();
                bpo.AddService<ps>(null);
                bpo.AddService<li>(null);
                Menu();
                break;
            case TimelapseWorkflows.MainMenu_NewGame:
                Menu();
                break;
            case TimelapseWorkflows.CharacterCreation:
                new h1().a();
                break;
            case TimelapseWorkflows.NewGame_Start:
                if (game.ard()) game.arf();
                game.arp(game.aq0().a()[0].d());
                Play(game);
                enu.b("NEW_GAME");
                break;
            case TimelapseWorkflows.MainMenu_SelectSaveGame:
            case TimelapseWorkflows.MainMenu_SelectLoadGameSaveFileWhilePaused:
                game.ari(((a3r)request.b()[0]).c());
                Play(game);
                break;
        }
    }

    /// <summary>The main menu shows.</summary>
    static void Menu()
    {
        bjn.b().aav(new a8k(new azl()));
    }

    /// <summary>The game screen shows: the HUD over the world view of the player's area, its
    /// camera on the player.</summary>
    static void Play(d6f game)
    {
        var view = new mv(game.aqw());
        var hud = new ci3(view);
        bpo.AddService<ps>(new dka(hud, view, view.ap0()));
        bpo.AddService<li>(new li(game.aqw()));
        var body = game.aqu().v() == null ? null : game.aqu().v().b();
        if (body != null)
        {
            view.an0(body.ag());
            view.an9().ae0(body, 1f, true);
        }
        bjn.b().aav(hud);
    }
}
