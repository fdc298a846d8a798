/*
 * Runs a round-based last-player-standing game as a state machine that second_tick drives once per
 * second. The round moves through Lobby, Podiums, Normal, Predeath, Deathmatch and Gameover, and
 * each transition resets game_timer, the number of seconds left in the current state. Players are
 * locked on podiums by player_init and released by players_unlock. Deaths, late joins and
 * disconnects all go through ondead, which moves score from the dead player to the killer.
 * check_alive ends the round when one player remains, and Gameover sends everyone to the hub and
 * calls onstart again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using balls.world;
using balls.server;
using OpenTK;
using Touchless.Vision.Contracts;

namespace balls.game
{
    public class Thrones : Game
    {
        private World world;
        private State state = State.Lobby;
        /// <summary>
        /// Seconds remaining in the current state; second_tick decrements it before acting, so it
        /// can go negative while a case waits.
        /// </summary>
        private int game_timer = 0;
        private enum State
        {
            Lobby,
            Podiums,
            Normal,
            Predeath,
            Deathmatch,
            Gameover
        }

        /// <summary>
        /// Length of Normal play in seconds; 5 * 60 gives 300.
        /// </summary>
        private int GAME_LENGTH = 5 * 60;

        public Thrones(World w)
        {
            world = w;

        }

        /// <summary>
        /// On game start, every player is initialised and placed on a podium, and the state becomes
        /// Podiums. Otherwise only alive players are moved and the state becomes Predeath. Both
        /// paths set 15 seconds.
        /// </summary>
        void move_to_podiums(bool isgamestart)
        {


            var p = world.find_blocks(Blockid.Podium);
            var poslist = new List<Vector3>();
            foreach (var i in p)
            {
                //we need a position above the podium
                poslist.Add(new Vector3(i.X + 0.5f, i.Y + 2, i.Z + 0.5f));
            }
            var idx = 0;
            var plist = world.players_list();
            // For sudden death only alive players are moved, so dead spectators stay where they
            // are.
            if (!isgamestart)
                plist = world.players_alive();
            // With no podium blocks, nobody moves and state and timer are untouched. In Lobby the
            // timer stays at or below zero, so the player check repeats on the next tick.
            if (poslist.Count() <= 0)
                return;
            foreach (var i in plist)
            {
                if (isgamestart)
                    player_init(i);
                i.teleport(poslist[idx]);
                i.send_inventory();
                idx++;
                // Podiums are reused round-robin; with 3 podiums and 5 players, idx runs 0, 1, 2,
                // 0, 1.
                if (idx >= poslist.Count)
                    idx = 0;
            }
            game_timer = 15;
            if (isgamestart)
            {
                state = State.Podiums;
            }
            else
            {
                state = State.Predeath;
            }

        }

        public override void second_tick()
        {
            
            // Decrementing first means onstart's 13 is seen as 12 on the first Lobby tick.
            game_timer--;
            string msg = null;

            switch (state)
            {
                case State.Lobby:
                    Reality.server_state = "lobby";
                    if (game_timer % 10 == 0)
                    {
                        if (game_timer > 0)
                            msg = String.Format("Pre Game socializing ends in {0} seconds", game_timer);

                    }
                    if (game_timer <= 0)
                    {
                        //enough players ?
                        var plist = world.players_list().Count();
                        // With fewer than 2 players the lobby waits another 30 seconds before
                        // checking again.
                        if (plist < 2)
                        {
                            game_timer = 30;
                            msg = String.Format("Not enough players {0}/2", plist);
                        }
                        else
                        {

                            move_to_podiums(true);
                            msg = "Wait on your podium until the game starts";

                            world.set_time(60);
                            world.send_time();
                        }
                    }
                    break;
                case State.Podiums:
                    Reality.server_state = "ingame";
                    // Chests are filled at 5 seconds left, while players are still locked on their
                    // podiums.
                    if (game_timer == 5)
                    {
                        Gamelib.do_chests(world);
                    }
                    if (game_timer % 10 == 0)
                    {
                        msg = String.Format("Game starts in {0} seconds", game_timer);
                    }
                    // Later assignments overwrite msg. At 0, "Game starts in 0 seconds" is
                    // replaced by "0", then by "Let the games begin!".
                    if (game_timer < 5)
                    {
                        msg = String.Format("{0}", game_timer);

                    }
                    if (game_timer <= 0)
                    {
                        state = State.Normal;
                        msg = String.Format("Let the games begin!");
                        game_timer = GAME_LENGTH;
                        players_unlock();

                    }
                    break;
                case State.Normal:

                    // Below 70 seconds, announcements come every 20 seconds (60, 40, 20); above
                    // that, on whole minutes. At 60 the seconds branch applies, and 240 shows "4
                    // minutes".
                    if (game_timer < 70)
                    {
                        if ((game_timer % (20)) == 0 && game_timer > 0)
                        {
                            msg = String.Format("Game ends in {0} seconds", game_timer);
                        }
                    }
                    else
                    {
                        if ((game_timer % 60) == 0 && game_timer > 0)
                        {
                            msg = String.Format("Game ends in {0} minutes", game_timer / 60);
                        }
                    }
                    // check_alive still runs afterwards in the same tick. The state is now
                    // Predeath, so only the zero-alive rule can apply.
                    if (game_timer <= 0)
                    {
                        //start the deathmatch
                        start_deathmatch("Starting sudden death as game time has run out, you chickens");
                    }
                    //are we there yet?
                    check_alive();
                    break;
                // start_deathmatch sets 11 seconds, so the first tick here sees 10 and announces
                // "Starting in 10 seconds".
                case State.Predeath: //wait few seconds before you're allowed to kill each other

                    if (game_timer % 10 == 0)
                    {
                        msg = String.Format("Starting in {0} seconds", game_timer);
                    }
                    if (game_timer < 5)
                    {
                        msg = String.Format("{0}", game_timer);

                    }
                    if (game_timer <= 0)
                    {
                        game_timer = 60;
                        state = State.Deathmatch;
                        msg = "Ok kill each other now!";
                    }
                    break;

                case State.Deathmatch:
                    if (game_timer % 10 == 0)
                    {
                        msg = String.Format("Game ends in {0} seconds", game_timer);
                    }
                    // On timeout, every player still alive is announced as a winner.
                    if (game_timer <= 0)
                    {
                        //timeout?
                        declare_winner();

                        msg = String.Format("Game is restarting");
                    }
                    else
                    {
                        //are you the winner?
                        check_alive();
                    }
                    break;
                case State.Gameover:
                    // declare_winner sets 10 seconds. Players go to the hub, onstart puts the
                    // state back to Lobby, and then the server restart is called.
                    if (game_timer <= 0)
                    {
                        msg = "Restarting game";
                        transport_tohub();
                        onstart();
                        Reality.server_restart();
                    }
                    break;
            }
            if (msg != null)
                scroll(msg);

        }

        /// <summary>
        /// Every joiner is reset by player_init. Outside the lobby they are then passed to ondead
        /// to become spectators, which also applies its score penalty to them.
        /// </summary>
        public override void onjoin(Player p)
        {


            player_init(p);



            //he's spectating
            if (state != State.Lobby)
            {
                ondead(p);
            }
            scroll(String.Format("Welcome {0}", p.username));
        }

        void transport_tohub()
        {
            var plist = world.players_list();
            foreach (var p in plist)
            {   
                p.send_tohub();
            }
        }


        /// <summary>
        /// Unlock players in gameplay
        /// Used in transition away from podiums
        /// </summary>
        /// 
        void players_unlock()
        {
            // Clears the four restrictions player_init set; canfly and isghost are left as they
            // are.
            foreach (var p in world.players_list())
            {
                p.set_flag(Player.Pflags.locked, false);
                p.set_flag(Player.Pflags.notouch, false);
                p.set_flag(Player.Pflags.noplace, false);
                p.set_flag(Player.Pflags.nodig, false);
                world.send_player(p, false, "unlock");

            }
        }
        /// <summary>
        /// Puts a player into the locked, empty-handed starting condition used on the podiums and
        /// for spectators who join late.
        /// </summary>
        void player_init(Player p)
        {
            p.motion.mode = MMode.Normal;
            p.set_flag(Player.Pflags.canfly, false);
            p.set_flag(Player.Pflags.notouch, true);
            p.set_flag(Player.Pflags.isghost, false);
            p.set_flag(Player.Pflags.noplace, true);
            p.set_flag(Player.Pflags.nodig, true);
            p.set_flag(Player.Pflags.locked, true);
            p.inventory_clear();

            p.health = 1;
            p.dead = false;
            p.magic = 1;
            p.chatgroup = null;
        }

        public override void ondisconnect(Player p)
        {

            // While the game runs, a disconnect counts as a death, so the scores are settled and the
            // player leaves the alive count; a death already settled is not settled again, and in
            // the lobby or after the game's end (the winner sent to the hub) nothing is at stake.
            if (!p.dead && state != State.Lobby && state != State.Gameover)
                ondead(p);
        }
        /// <summary>
        /// Turns the player into a flying, untouchable ghost in the "dead" chat group and settles
        /// scores.
        /// </summary>
        public override void ondead(Player p)
        {
            Loger.log("Thrones: ondead event is occuring (score)");
            //visible, but in your face dead
            p.set_flag(Player.Pflags.canfly, true);
            p.set_flag(Player.Pflags.notouch, true);
            p.set_flag(Player.Pflags.isghost, true);
            p.health = 1;
            p.magic = 1;
            p.chatgroup = "dead";
            var alive = world.players_alive().Count();

            // Penalty is the larger of 10% of the score and 10. A score of 250 loses 25; a score
            // of 4 loses 10 and is floored at 0, while the killer still gains the full 10.
            var penalty = (int)Math.Max((double)p.score * 0.1, 10.0);
            p.score -= penalty;
            if (p.score < 0)
                p.score = 0;
            // The killer is credited only when found by name; the Cloud report is sent either way.
            var killer = world.player_find(p.whokilledme);
            if (killer != null)
            {
                killer.score += penalty;
            }
            Cloud.player_score(p.username, p.whokilledme, penalty);
            //let people know
            string deadmsg = null;
            // A kill message appears only when a killer name is set.
            if (p.whokilledme != null)
            {
                deadmsg = String.Format("{0} was killed by {1}, {2} points", p.username, p.whokilledme, penalty);
                scroll(deadmsg);
            }
            

        }

        public void scroll(string msg)
        {
            world.send_event(new EventBag(EventID.ScrollText, msg));
        }

        public void scroll_silent(string msg)
        {
            world.send_event(new EventBag(EventID.ScrollSilent, msg));
        }

        /// <summary>
        /// In Normal or Deathmatch, exactly one survivor ends the game through declare_winner. With
        /// none alive, the state becomes Gameover without a winner and without resetting the timer.
        /// </summary>
        public void check_alive()
        {
            if (state == State.Gameover)
                return;
            var alive = world.players_alive().Count();
            if (state == State.Deathmatch || state == State.Normal)
            {
                if (alive == 1)
                {
                    declare_winner();
                }
                if (state == State.Normal)
                {
                }
            }
            if (alive <= 0)
            {
                state = State.Gameover;
            }
        }

        /// <summary>
        /// move_to_podiums(false) sets Predeath with 15 seconds when podiums exist, so the timer is
        /// overwritten with 11 after it.
        /// </summary>
        void start_deathmatch(string reason) //called when game has reached time limit
        {
            state = State.Predeath;
            move_to_podiums(false);
            game_timer = 11; // time befor killing is ok
            scroll(reason);
        }

        /// <summary>
        /// Resets to Lobby with 13 seconds, so the first announcement comes at 10 seconds.
        /// </summary>
        public override void onstart()
        {
            state = State.Lobby;
            game_timer = 13; // time before podium session
            Loger.log("Thrones: Game starting");

            world.set_time(10);
            world.send_time();
        }
        /// <summary>
        /// A player has won, declare this.
        /// </summary>
        /// 
        void declare_winner()
        {
            // Gameover lasts 10 seconds before the restart in second_tick.
            state = State.Gameover;
            game_timer = 10;
            var alive = world.players_alive();
            foreach (var p in alive)
            {
                var msgx = String.Format("Congratulations, the winner is {0}", p.username);
                scroll(msgx);
            }
        }




    }
}
