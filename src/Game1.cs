/*
 * Runs the per-frame game logic. Update holds a queued map for a few frames before building it. It
 * keeps a live network match simulating while the window is unfocused or a pause-type menu is
 * open, and otherwise passes control to the screen manager. UpdatePlaying is the gameplay tick:
 * camera, movement and stance from input, then weapon switching and firing, interactions, and
 * finally bots and the world systems. NearBoxes and RebuildCollision gather the boxes the player
 * collides with, and breaking a prop refreshes them. Loot is split between instant auto-pickup of
 * health and ammo and press-to-take pickups, with PickWeapon placing the weapon in the inventory.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using LiteNetLib;
using LiteNetLib.Utils;
using Steamworks;
using Mouse = Microsoft.Xna.Framework.Input.Mouse;

namespace FpsBase
{
    public partial class Game1 : Game
    {
        protected override void Update(GameTime gameTime)
        {
            // Simulation steps are capped at 0.05 s, so a 0.2 s hitch is simulated as 0.05 s
            // instead of one huge physics step.
            float dt = MathF.Min((float)gameTime.ElapsedGameTime.TotalSeconds, 0.05f);
            // The network update gets the real, unclamped elapsed time, not dt.
            UpdateNetwork((float)gameTime.ElapsedGameTime.TotalSeconds);
            ReadInput(out var keys, out var mouse);

            if (_pendingMap != null)
            {
                // Frames before the counter reaches 3 draw and return normally. Only then does the
                // expensive level build run.
                if (++_pendingFrames >= 3)
                {
                    // _pendingMap is cleared before StartGame, so this branch can't run again and
                    // NetLive can turn true.
                    var map = _pendingMap; _pendingMap = null;
                    StartGame(map);      // title screen drawn first, then the heavy build
                    Sfx.WarmPool3D();
                    // level builds/destructions create massive LOH traffic; compact it now while
                    // the match hasn't started, so the GC runs here and stays quiet during play
                    System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                        System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                    // This forces a blocking, compacting gen-2 collection. CompactOnce applies to
                    // this collection only.
                    GC.Collect(2, GCCollectionMode.Forced, true, true);
                }
                // Input is recorded even on skipped frames, so keys held through loading don't
                // count as fresh presses once play begins.
                _prevKeys = keys; _prevMouse = mouse;
                base.Update(gameTime); return;
            }

            if (!IsActive)
            {
                // An online match keeps ticking from any in-match screen while the window is
                // inactive. Offline, an unfocused game that is playing just pauses.
                if (NetLive && _screen is Screen.Playing or Screen.Paused or Screen.Options or Screen.Controls
                                          or Screen.TouchLayout)
                    RunNetIdle(dt);
                else if (_screen == Screen.Playing) Pause();
                _prevKeys = keys; _prevMouse = mouse;
                base.Update(gameTime); return;
            }

            // The UI gets this frame's mouse and the previous one before _prevMouse is overwritten
            // at the end of Update.
            _uiMouse = mouse; _uiPrevMouse = _prevMouse;
            _screenManager.Update(this, _screen, dt, keys, mouse);
            // Options, Controls and TouchLayout tick the net simulation only when they were opened
            // from the pause menu (_optionsReturn). Reached any other way, they don't.
            if (NetLive && (_screen == Screen.Paused
                || ((_screen is Screen.Options or Screen.Controls or Screen.TouchLayout) && _optionsReturn == Screen.Paused)))
                RunNetIdle(dt);
            _prevKeys = keys; _prevMouse = mouse;
            base.Update(gameTime);
        }

        /// <summary>
        /// True only with a match object, a built level and no map waiting to be built.
        /// </summary>
        private bool NetLive => _netMatch != null && _level != null && _pendingMap == null;

        // Keep the simulation ticking while paused/in menus so snapshots keep flowing.
        private void RunNetIdle(float dt)
        {
            // Runs one UpdatePlaying with no input at all. The player stands still, but bots,
            // bullets and the match keep advancing.
            var vp = GraphicsDevice.Viewport;
            var screen = _screen;
            var noKeys = default(KeyboardState);
            // A centred mouse gives dx = dy = 0, and an unchanged scroll value gives no weapon
            // switch.
            var still = new MouseState(vp.Width / 2, vp.Height / 2, _prevMouse.ScrollWheelValue,
                ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released,
                ButtonState.Released);
            // Previous input is swapped to the same neutral states so hit() detects no edges. The
            // real values are restored afterwards so the menu's edge detection carries on.
            var pk = _prevKeys; var pm = _prevMouse;
            _prevKeys = noKeys; _prevMouse = still;
            // _netIdle stops UpdatePlaying from warping the OS cursor while a menu is up or the
            // window is unfocused.
            _netIdle = true;
            // UpdatePlaying bails out when _screen is not Playing, so it is forced here for the
            // tick.
            _screen = Screen.Playing;
            UpdatePlaying(dt, noKeys, still);
            if (_screen == Screen.Playing) _screen = screen;  // died/disconnected mid-idle
            _netIdle = false;
            _prevKeys = pk; _prevMouse = pm;
        }

        private void UpdatePlaying(float dt, KeyboardState keys, MouseState mouse)
        {
            // hit means pressed this frame but not last frame. down means held. The string actions
            // go through the user's key bindings.
            bool hit(Keys k) => keys.IsKeyDown(k) && _prevKeys.IsKeyUp(k);
            bool down(string action) => keys.IsKeyDown(_settings.Key(action));
            bool hitAction(string action) => hit(_settings.Key(action));
            // After match end (won or wiped), ENTER dismisses the result screen back to menu.
            if (_netMatch?.Over == true && !_br && hit(Keys.Enter)) { GoMain(); return; }
            // While the buy menu is open, only the menu, the defusal logic and a zero-input player
            // update run, and bots and the world are frozen. If buying is no longer allowed, the
            // menu closes and normal play runs this same frame.
            if (_buyOpen)
            {
                if (!CanBuy) { CloseBuy(); }
                else
                {
                    UpdateBuyMenu(dt, keys, mouse);
                    UpdateDefuse(dt, keys);
                    _player.Update(dt, Vector2.Zero, false, false, _crouchToggle, _proneToggle, NearBoxes(), _level.SpawnPoint);
                    return;
                }
            }
            // Escape first closes the inventory. Only with no inventory open does it pause and end
            // the tick.
            if (hit(Keys.Escape))
            {
                if (_invOpen) CloseInventory();
                else { Pause(); return; }
            }
            // Being dead blocks both opening and closing the inventory with its key.
            if (hitAction("inventory") && !_playerDead)
            {
                if (_invOpen) CloseInventory();
                else OpenInventory();
            }
            if (_invOpen)
            {
                UpdateInventory(mouse);
                // freeze gameplay behind the menu (mouse buttons handled by the menu above)
                mouse = new MouseState(mouse.X, mouse.Y, _prevMouse.ScrollWheelValue,
                    ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released,
                    ButtonState.Released);
            }
            bool defusePaused = false;
            // UpdateDefuse can end the round or leave the screen, so the state is checked again
            // before going on.
            if (_defuse)
            {
                UpdateDefuse(dt, keys);
                if (_screen != Screen.Playing || _level == null || _phase == Phase.Over) return;
                if (CanBuy && hitAction("buy")) { OpenBuy(); return; }
                // In the Setup phase, or while an action is underway, manual input is suppressed
                // but the camera still turns.
                defusePaused = _phase == Phase.Setup || _playerActing;  // timer/actions halt; look around
            }
            // The battle-royale update can end the match or change screen, hence the same
            // re-check.
            if (_br) { UpdateBR(dt, keys); if (_screen != Screen.Playing || _level == null) return; }
            if (hit(Keys.F3)) _cull = !_cull;
            var vp = GraphicsDevice.Viewport;
            int cx = vp.Width / 2, cy = vp.Height / 2;

            // ---- camera / movement ----
            float zf = _zoom && _cur < _weapons.Count ? _weapons[_cur].Def.Zoom : 1f;
            if (_zoom) zf *= _settings.ZoomSensitivity;
            _player.MouseSensitivity = 0.0025f * _settings.Sensitivity * zf * (_zoom ? 1f : AimSensitivity);
            if (TankSight && _tankZoom) _player.MouseSensitivity *= 0.3f;  // fine aim at max zoom

            // The cursor is re-centred every frame (below), so its offset from centre is this
            // frame's mouse motion.
            int dx = mouse.X - cx;
            int dyRaw = mouse.Y - cy;
            if (_invOpen) dx = dyRaw = 0;  // mouse drives the menu, not the camera
            else if (_skipMouse) { _skipMouse = false; dx = dyRaw = 0; }  // absorb the capture jump
            else if (!_playerDead) _player.Look(dx, dyRaw * (_settings.InvertY ? -1 : 1));
            // The cursor is left free in touch mode, in the inventory, and during net-idle ticks.
            if (!_touchMode && !_invOpen && !_netIdle) Mouse.SetPosition(cx, cy);

            UpdateViewMotion(dt, dx, dyRaw);
            UpdateNadeHoldBlend(dt);

            if (_playerDead) UpdateSpectator(dt, keys, mouse, dx, dyRaw);

            // Only one of these branches runs, in priority order: parachuting, knocked, in a
            // vehicle, alive on foot, dead.
            if (BrAir)
            {
                UpdateBrPlayerAir(dt, keys);
                _zoom = false;
            }
            else if (_knocked)
            {
                UpdatePlayerKnock(dt);
                _zoom = false;
                if (hitAction("view")) ToggleView();
            }
            else if (InVehicle)
            {
                UpdateVehiclePlayer(keys, mouse);
                _zoom = false;
                if (hitAction("view")) ToggleView();
            }
            else if (!_playerDead)
            {
                // defusal pause/actions freeze only manual input (move, jump, revive), not the physics
                var move = Vector2.Zero;
                if (!defusePaused)
                {
                    if (down("forward")) move.Y += 1;
                    if (down("back")) move.Y -= 1;
                    if (down("right")) move.X += 1;
                    if (down("left")) move.X -= 1;
                    if (_touchMode && _touchMove != Vector2.Zero) move = _touchMove;
                }
                // UpdateRevive returns true while a revive is in progress, and that freezes
                // walking.
                if (UpdateRevive(dt, down("use") && !defusePaused)) move = Vector2.Zero;
                // settling into or out of the downed pose: no walking
                if (DownSettling) move = Vector2.Zero;
                WeaponDef curDef = _weapons[_cur].Def;
                // no aiming or firing buttons while swimming or downed
                var aimMouse = Swimming || _downed ? new MouseState(mouse.X, mouse.Y, mouse.ScrollWheelValue,
                    ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released,
                    ButtonState.Released) : mouse;
                // UpdateAim receives both the sprint tap and whether sprint is held while moving
                // forward.
                UpdateAim(dt, aimMouse, curDef, hitAction("sprint"), down("sprint") && move.Y > 0);

                // This is read from aimMouse, so a swimming or downed player neither fires nor has
                // sprint cancelled by the button.
                bool wantFire = curDef.IsGun && aimMouse.LeftButton == ButtonState.Pressed && !_ignoreFire;
                // firing or aiming down sights overrides sprint
                bool sprint = down("sprint") && !wantFire && !Aiming;
                bool jump = down("jump") && !defusePaused && !_downed;
                // Releasing jump clears _jumpBlock. So a jump press that stood the player up from
                // crouch or prone doesn't also jump until it is pressed again.
                if (!jump) _jumpBlock = false;
                // prone and crouch are exclusive (toggling one drops the other); jumping exits both,
                // and sprinting forward stands you up
                if (hitAction("prone"))
                {
                    _proneToggle = !_proneToggle;
                    if (_proneToggle) _crouchToggle = false;
                }
                if (hitAction("crouch"))
                {
                    // Pressing crouch while prone moves to crouch rather than standing up.
                    if (_proneToggle) { _proneToggle = false; _crouchToggle = true; }
                    else _crouchToggle = !_crouchToggle;
                }
                if ((_crouchToggle || _proneToggle) && jump && !_jumpBlock)
                { _crouchToggle = _proneToggle = false; _jumpBlock = true; }
                if ((_crouchToggle || _proneToggle) && sprint && move.Y > 0) _crouchToggle = _proneToggle = false;
                if (_jumpBlock) jump = false;
                // An action in progress forces the player out of prone, and the crouch argument
                // below holds them crouched.
                if (_playerActing) _proneToggle = false;
                // A downed player is forced into prone every frame at MaxSpeed 0.7, whatever the
                // toggles say.
                if (_downed) { _proneToggle = true; _crouchToggle = false; sprint = false; _player.MaxSpeed = 0.7f; }
                // The position before the move is kept so PlayerSounds can tell how far the player
                // travelled.
                Vector3 posBefore = _player.Pos;
                _player.Update(dt, move, jump, sprint,
                    _player.Swimming ? down("crouch") : (_crouchToggle || _playerActing),
                    _proneToggle, NearBoxes(), _level.SpawnPoint);
                // If the physics refused to go prone, the toggle is dropped so it isn't retried
                // every frame.
                if (_player.ProneBlocked) _proneToggle = false;
                if (_player.Climbed) Sfx.Play(Sfx.Jump, 0.5f, -0.2f);
                if (_player.Climbing) BreakGlassAround();
                if (_downed) _player.EyeHeight = 0.5f;  // hunched on the ground (after any climb pose)
                UpdateSwimming(dt);

                FallDamage();
                // footsteps / landing sounds (no player footsteps while swimming)
                if (!_player.Swimming) PlayerSounds(posBefore);
                UpdateJumpView(dt);

                // sprint transition: short lock after sprinting before the gun can fire
                float moveSpeed = new Vector2(_player.Vel.X, _player.Vel.Z).Length();
                // Sprint only counts once horizontal speed exceeds WalkSpeed + 0.3. With WalkSpeed
                // 4, that means above 4.3.
                bool wantSprint = sprint && !_player.Crouching && !_player.Prone
                                && !_player.Climbing && moveSpeed > _player.WalkSpeed + 0.3f;
                // While sprinting, the lock stays at 0.22 s. After sprinting stops it counts down,
                // so firing is delayed about 0.22 s.
                if (wantSprint) _sprintLock = 0.22f; else if (_sprintLock > 0) _sprintLock -= dt;
                // The blend eases toward 1 or 0 at rate 10 per second, capped at a full jump. At
                // 60 fps it closes about a sixth of the gap each frame.
                _sprintBlend += ((wantSprint ? 1 : 0) - _sprintBlend) * MathF.Min(1f, dt * 10);
                _sprintBob += moveSpeed * dt;

                UpdateThirdPerson(dt, mouse.RightButton == ButtonState.Pressed);
                if (!_defuse && !BrAir) UpdateNavRegion(dt);

                UpdateSwap(dt);
                var w = _weapons[_cur];
                // This update applies to the weapon held before this frame's hotkeys and scroll
                // are handled.
                w.Update(dt);

                // ---- weapon hotkeys ----
                for (int i = 0; i < _weapons.Count && i < 9; i++)
                    if (hit(Keys.D1 + i)) SwitchWeapon(i);
                if (hitAction("holster"))
                {
                    int fists = FistsIndex();
                    if (fists >= 0) SwitchWeapon(fists);
                }
                if (hitAction("grenade")) NextGrenade();
                if (hitAction("drop")) DropHeld();
                if (hitAction("view")) ToggleView();
                int scroll = mouse.ScrollWheelValue - _prevMouse.ScrollWheelValue;
                // Scrolling wraps around. Adding Count keeps the index non-negative: with 4
                // weapons and _cur 0, scrolling down gives (0 − 1 + 4) % 4 = 3.
                if (scroll != 0)
                    SwitchWeapon((_cur + (scroll > 0 ? 1 : -1) + _weapons.Count) % _weapons.Count);
                // The weapon is re-read because a switch may just have happened.
                w = _weapons[_cur];
                if (hitAction("reload") && !Swapping && !Swimming && !_downed) w.StartReload();

                _zoom = w.Def.Zoom > 0 && _ads && !w.Reloading;

                // _ignoreFire stays set until the button is released, so a click already held when
                // it was set never fires.
                if (mouse.LeftButton == ButtonState.Released) _ignoreFire = false;
                bool shooting = mouse.LeftButton == ButtonState.Pressed && !_ignoreFire;
                bool pressedFire = shooting && _prevMouse.LeftButton == ButtonState.Released;
                // No firing in the defusal Setup phase, during an action or a weapon swap, while
                // swimming, or while downed.
                bool canFireNow = (!_defuse || _phase != Phase.Setup)
                                  && !_playerActing && !Swapping && !Swimming && !_downed;
                if (w.Def.Grenade == GrenadeKind.None) CancelGrenadeHold();  // switched away mid-hold
                if (w.Def.Grenade != GrenadeKind.None)
                {
                    // grenades: hold-to-throw handling, right button passed along too
                    bool pressedRmb = mouse.RightButton == ButtonState.Pressed
                                      && _prevMouse.RightButton == ButtonState.Released;
                    UpdateGrenadeHold(w, dt, pressedFire, shooting, pressedRmb, canFireNow);
                }
                else
                {
                    // dry trigger click on an empty mag
                    if (pressedFire && canFireNow && w.Def.IsGun && w.Mag <= 0 && !w.Reloading) Sfx.Play(Sfx.DryFire, 0.7f);
                    // buffered press: finish raising the gun then fire
                    if (pressedFire && (_sprintLock > 0 || GunRaising)) _fireBuffer = 0.3f;
                    else if (_fireBuffer > 0) _fireBuffer -= dt;
                    // Automatic weapons fire while the button is held. Others fire on a press or a
                    // buffered press. TryFire comes last, so it is only called once every other
                    // condition has passed.
                    if ((w.Def.Automatic ? shooting : (pressedFire || _fireBuffer > 0))
                        && canFireNow && _sprintLock <= 0 && !GunRaising && w.TryFire())
                    {
                        _fireBuffer = 0;
                        Shoot(w.Def);
                    }
                }
            }
            else
            {
                _zoom = false;
                // The respawn timer only runs outside defusal and battle royale, and automatic
                // respawn happens only without a network match.
                if (!_defuse && !_br) { _respawnTimer -= dt; if (_respawnTimer <= 0 && _netMatch == null) RespawnPlayer(); }
            }

            foreach (var tg in _targets) tg.Update(dt);

            // The use key is withheld from interactions while a revive target is near, because it
            // drives the revive instead.
            bool usePressed = hitAction("use") && !_playerDead && !_downed && _reviveNear < 0;
            // a vehicle consumes E/G, shadowing the crate/door/item interactions
            if (!VehicleUse(usePressed, hitAction("vdoor") && !_playerDead) && !UpdateLoot(dt, usePressed) && usePressed)
                ToggleDoorInView();

            // ---- bots ----
            _botCtx.PlayerPos = _player.Pos;
            _botCtx.PlayerVel = _player.Vel;
            _botCtx.PlayerAlive = !_playerDead && !BrAir;
            _botCtx.PlayerCrouch = _player.Crouching;
            // A knocked player uses a fixed eye height. A climbing player's eye is raised 0.3.
            _botCtx.PlayerEye = _knocked ? KnockedEyeHeight
                : _player.EyeHeight + (_player.Climbing ? 0.3f : 0f);
            _botCtx.Ragdolls.Clear();
            _botCtx.Ragdolls.AddRange(Bodies());
            UpdateCorpses(dt);
            _nav?.BeginFrame();
            if (_range) UpdateRange(dt);
            // Bots don't update during the defusal Setup phase. Airborne bots, and in battle
            // royale living bots far away, are skipped.
            if (!_defuse || _phase != Phase.Setup)
                foreach (var b in _bots)
                {
                    if (b.Air != 0) continue;       // airborne
                    // BR: only nearby bots run thinking/movement
                    if (_br && b.Alive && BrFar(b)) continue;
                    b.Update(dt, _botCtx);
                }
            SeparateBodies();  // stop living bots clumping on top of each other
            BotSteps();        // footstep audio
            ReloadSounds();    // local player reload foley

            UpdateProps(dt);
            UpdateVehicles(dt);
            UpdateDowned(dt);
            UpdateVoice(dt, keys);
            UpdateDebris(dt);
            UpdateBlood(dt);
            UpdateBullets(dt);
            UpdateRockets(dt);
            UpdateDaze(dt);
            UpdateGrenades(dt);
            // Iterating backwards lets RemoveAt delete items without skipping the next one.
            for (int i = _impacts.Count - 1; i >= 0; i--) { _impacts[i].Life -= dt; if (_impacts[i].Life <= 0) _impacts.RemoveAt(i); }
            if (_hitMarker > 0) _hitMarker -= dt;

            UpdateActionView(dt);
            if (_damageFlash > 0) _damageFlash -= dt;
        }

        // Collision boxes around the player: static grid boxes, closed props and vehicles.
        internal List<Box> NearBoxes()
        {
            // The returned list is a reused field that is cleared on each call, so callers must
            // not keep it across calls.
            _nearBoxes.Clear();
            var pos = _player.Pos;
            var grid = _level.Grid;
            // stamp-deduped grid neighborhood (boxes spanning several cells are seen once)
            _nearStamp++;
            // The seen-array grows with 256 spare slots when the level has more boxes than it
            // holds.
            if (_nearSeen.Length < _level.Boxes.Count) Array.Resize(ref _nearSeen, _level.Boxes.Count + 256);
            // This samples a 3×3 pattern of points at offsets −8, 0 and 8 around the player.
            for (float dz = -8f; dz <= 8f; dz += 8f)
                for (float dx = -8f; dx <= 8f; dx += 8f)
                {
                    var list = grid.BoxesAt(pos.X + dx, pos.Z + dz);
                    for (int i = 0; i < list.Count; i++)
                    {
                        int id = list[i];
                        if (_nearSeen[id] != _nearStamp)
                        {
                            _nearSeen[id] = _nearStamp;
                            _nearBoxes.Add(_level.Boxes[id]);
                        }
                    }
                }
            // Props within 12 units horizontally that are alive, closed and not glass collide.
            // Glass is walked into and broken instead.
            _level.PropsNear(pos.X - 12, pos.Z - 12, pos.X + 12, pos.Z + 12, _propsNear);
            foreach (var pr in _propsNear)
                if (pr.Alive && !pr.IsGlass && !pr.Open) _nearBoxes.Add(new Box(pr.Min, pr.Max, pr.Color));
            AddVehicleBoxes(_nearBoxes, pos);
            return _nearBoxes;
        }

        // Prop-backed walls block (static map boxes already did); called when props change.
        internal void RebuildCollision()
        {
            // Both lists are rebuilt from scratch with the same boxes: every living, closed,
            // non-glass prop.
            _collBoxes.Clear();
            _doorBoxes.Clear();
            foreach (var pr in _level.Props)
                if (pr.Alive && !pr.IsGlass && !pr.Open) { var b = new Box(pr.Min, pr.Max, pr.Color); _collBoxes.Add(b); _doorBoxes.Add(b); }
        }

        private void BreakProp(Prop pr)
        {
            pr.Alive = false;
            SpawnDebris(pr);
            // Glass never appears in the collision lists, so breaking it skips the rebuild.
            if (!pr.IsGlass) RebuildCollision();
        }

        private void SpawnDebris(Prop pr)
        {
            // Glass shatters into 16 pieces, other props into 12, each spawned at a random point
            // inside the prop's bounds.
            int n = pr.IsGlass ? 16 : 12;
            for (int i = 0; i < n; i++)
            {
                float tx = (float)_rng.NextDouble(), ty = (float)_rng.NextDouble(), tz = (float)_rng.NextDouble();
                var p = new Vector3(MathHelper.Lerp(pr.Min.X, pr.Max.X, tx),
                                    MathHelper.Lerp(pr.Min.Y, pr.Max.Y, ty),
                                    MathHelper.Lerp(pr.Min.Z, pr.Max.Z, tz));
                // The shade ranges from 0.75 to 1.10. Glass ignores it and uses a fixed pale
                // colour.
                float shade = 0.75f + (float)_rng.NextDouble() * 0.35f;
                var col = pr.IsGlass ? new Color(190, 225, 245)
                        : MeshBuilder.Shade(pr.Color, shade);
                _debris.Add(new Debris
                {
                    Pos = p,
                    Vel = new Vector3(Rand() * 2.5f, 1f + (float)_rng.NextDouble() * 2.5f, Rand() * 2.5f),
                    Life = 2.5f + (float)_rng.NextDouble() * 1.5f,
                    Size = 0.03f + (float)_rng.NextDouble() * 0.05f,
                    Color = col
                });
            }
            // Above 250 pieces, the oldest are removed from the front so the newest remain.
            if (_debris.Count > 250) _debris.RemoveRange(0, _debris.Count - 250); // cap
        }

        private void UpdateDebris(float dt)
        {
            for (int i = _debris.Count - 1; i >= 0; i--)
            {
                var d = _debris[i];
                d.Life -= dt;
                if (d.Life <= 0) { _debris.RemoveAt(i); continue; }
                d.Vel.Y -= 12f * dt;  // gravity
                d.Pos += d.Vel * dt;
                // The floor is the nav ground height under the piece. It falls back to 0 when
                // there is no nav mesh or no ground is found.
                float floorY = _nav != null ? _nav.GroundHeight(d.Pos.X, d.Pos.Z, d.Pos.Y) : 0f;
                if (float.IsNegativeInfinity(floorY)) floorY = 0f;
                if (d.Pos.Y < floorY + d.Size)
                {
                    d.Pos.Y = floorY + d.Size;
                    // A piece landing faster than 1 unit/s bounces. For example, Vel.Y −5 becomes
                    // 1.5, and horizontal speed drops to 40%. Slower landings stop it dead.
                    d.Vel = d.Vel.Y < -1f ? new Vector3(d.Vel.X * 0.4f, -d.Vel.Y * 0.3f, d.Vel.Z * 0.4f)
                                          : Vector3.Zero;
                }
            }
        }

        private bool PlayerTouches(Prop pr)
        {
            var p = _player.Pos;
            // This is the player's box from the feet up to Height, Player.Radius out on each
            // horizontal side.
            return pr.Overlaps(new Vector3(p.X - Player.Radius, p.Y, p.Z - Player.Radius),
                               new Vector3(p.X + Player.Radius, p.Y + _player.Height, p.Z + Player.Radius));
        }

        private void UpdateProps(float dt)
        {
            // swinging doors — only awake ones tick (settled doors are off the list until touched)
            var awake = _level.AwakeProps;
            // This iterates backwards with swap-remove. The element moved into slot i has already
            // been visited, so none are skipped, but list order is not kept.
            for (int i = awake.Count - 1; i >= 0; i--)
            {
                var pr = awake[i];
                if (pr.Flash > 0) pr.Flash -= dt;
                if (pr.Open ? pr.Anim < 1f : pr.Anim > 0f)
                    pr.Anim = MathHelper.Clamp(pr.Anim + (pr.Open ? dt : -dt) * 4f, 0, 1);
                if (pr.Settled)                       // at rest → stop ticking
                {
                    // IsAwake is cleared, presumably so that whatever touches the door next can
                    // put it back on the awake list.
                    pr.IsAwake = false;
                    awake[i] = awake[awake.Count - 1];
                    awake.RemoveAt(awake.Count - 1);
                }
            }
            // break glass the player is standing in
            if (!_playerDead)
            {
                var p = _player.Pos;
                _level.PropsNear(p.X - 2, p.Z - 2, p.X + 2, p.Z + 2, _propsNear);
                foreach (var pr in _propsNear)
                    if (pr.Alive && pr.IsGlass && PlayerTouches(pr)) BreakProp(pr);
            }
            // bots smash glass and get through swinging doors
            foreach (var b in _bots)
            {
                if (!b.Alive || b.Air != 0) continue;
                // The bot's box is padded 0.3 horizontally, so doors swing open and glass breaks
                // just before contact.
                var bmn = b.BodyMin - new Vector3(0.3f, 0, 0.3f);
                var bmx = b.BodyMax + new Vector3(0.3f, 0, 0.3f);
                _level.PropsNear(bmn.X, bmn.Z, bmx.X, bmx.Z, _propsNear);
                foreach (var pr in _propsNear)
                {
                    // Broken props and already-open doors are skipped. Glass is checked every
                    // time.
                    if (!pr.Alive || (!pr.IsGlass && pr.Open)) continue;
                    if (!pr.Overlaps(bmn, bmx)) continue;
                    if (pr.IsGlass) BreakProp(pr);
                    else OpenDoor(pr, b.Pos);
                }
            }
        }

        // whether the player already carries this exact weapon (for "already have it" checks)
        internal bool HasWeapon(WeaponDef def)
        {
            // This compares Def references, so only the very same definition counts.
            foreach (var x in _weapons) if (x.Def == def) return true;
            return false;
        }


        /// <summary>
        /// A new toast replaces the current one and shows for 2.2 s.
        /// </summary>
        internal void Toast(string text) { _toast = text; _toastTime = 2.2f; }

        // The drop the player stands at, picked up with the USE key (E). Health and ammo that
        // auto-pickup can take are grabbed the instant you walk over them (see TryPickupAuto).
        // Returns true when this frame's use press was spent on a pickup so it can't also open a door.
        internal bool UpdateLoot(float dt, bool pickPressed)
        {
            // The loot clock and the toast countdown advance here, even when the player is dead.
            _clock += dt;
            if (_toastTime > 0) _toastTime -= dt;
            _nearLoot = null;
            if (_playerDead) return false;

            // drops skipped by auto-pickup become auto-grabbable again once the player has moved away
            for (int i = _noAutoLoot.Count - 1; i >= 0; i--)
            {
                var it = _noAutoLoot[i];
                if (it.Taken || !it.NoAuto) { _noAutoLoot.RemoveAt(i); continue; }
                float cx = it.Pos.X - _player.Pos.X, cz = it.Pos.Z - _player.Pos.Z;
                // 6.25 is 2.5 squared, so the flag clears once the player is more than 2.5 units
                // away horizontally.
                if (cx * cx + cz * cz > 6.25f) { it.NoAuto = false; _noAutoLoot.RemoveAt(i); continue; }
            }

            // nearest drop within arm's reach (coarse horizontal + loose vertical)
            float best = 1.3f * 1.3f;
            _level.LootNear(_player.Pos.X - 1.3f, _player.Pos.Z - 1.3f,
                _player.Pos.X + 1.3f, _player.Pos.Z + 1.3f, _lootNear);
            foreach (var it in _lootNear)
            {
                if (it.Taken) continue;
                float dx = it.Pos.X - _player.Pos.X, dz = it.Pos.Z - _player.Pos.Z, dy = it.Pos.Y - _player.Pos.Y;
                float d = dx * dx + dz * dz;
                if (d > best || dy > 1.6f || dy < -1.6f) continue;
                // health and usable ammo grab the instant you walk over them, unless flagged to wait for a press
                bool auto = !it.NoAuto && (it.Kind == LootKind.Health
                           || (it.Kind == LootKind.Ammo && (it.Ammo == AmmoType.None || UsesAmmo(it.Ammo))));
                // If auto-pickup fails, for example because the pool is full, an ammo drop falls
                // through and becomes the press target.
                if (auto && TryPickupAuto(it)) continue;
                // healing loot is auto-pickup only — never aimable
                if (it.Kind != LootKind.Health) { best = d; _nearLoot = it; }
            }

            // Returning true tells the caller the use press was spent, so no door is toggled.
            if (_nearLoot != null && pickPressed) { TakeLoot(_nearLoot); _nearLoot = null; return true; }
            return false;
        }

        // Auto-pickup for health and ammo.
        // Returns true when taken (item leaves the world).
        internal bool TryPickupAuto(LootItem it)
        {
            if (it.Kind == LootKind.Health)
            {
                if (_playerHealth >= MaxHealth) return false;  // full health: leave it
                // Healing is capped at MaxHealth, but the whole item is consumed. At 80/100
                // health, a 50-point pack heals 20 and disappears.
                _playerHealth = Math.Min(MaxHealth, _playerHealth + it.Amount);
                Toast("+" + (int)it.Amount + " VIDA");
                it.Taken = true;
                return true;
            }
            if (it.Ammo == AmmoType.None)            // whole gear box: top up every ammo pool
            {
                bool any = false;
                // Every ammo pool from index 1 upward that the player uses is topped up. Amount
                // acts as a multiplier, floored at 1, on the Gear.AmmoBox count.
                for (int i = 1; i < _ammo.Length; i++)
                {
                    if (!UsesAmmo((AmmoType)i)) continue;
                    if (AddAmmo((AmmoType)i, (int)(Gear.AmmoBox[i] * Math.Max(1f, it.Amount))) <= 0) continue;
                    any = true;
                }
                // The box is only taken if at least one pool accepted ammo.
                if (any) { Toast("MUNICION"); it.Taken = true; }
                return any;
            }
            int taken = AddAmmo(it.Ammo, (int)it.Amount);  // honors the per-pool carry cap
            if (taken <= 0) return false;            // pool full: leave it on the floor as aim+E
            // The drop keeps whatever didn't fit, and it stays in the world until it is empty.
            it.Amount -= taken;
            Toast("+" + taken + " " + Gear.AmmoName[(int)it.Ammo]);
            if (it.Amount <= 0) { it.Taken = true; return true; }
            return false;             // topped up; the remainder waits for aim+E
        }

        internal void PickWeapon(LootItem it)
        {
            WeaponDef def = it.Def;
            // Grenades go to the grenade store and are left on the floor when there is no room.
            if (def.Grenade != GrenadeKind.None)
            {
                if (!AddGrenade(def)) { Toast("NO TENES LUGAR PARA MAS GRANADAS"); return; }
                it.Taken = true;
                Toast("RECOGIDO: " + def.Name);
                return;
            }
            if (HasWeapon(def))
            {
                // A duplicate gun yields one magazine of ammo and is only taken if some of it fit.
                // A duplicate non-gun is left where it is.
                if (!def.IsGun || AddAmmo(def.Ammo, def.MagSize) <= 0)
                    Toast(def.IsGun ? "NO TENES LUGAR EN LA MOCHILA" : "YA LO TENES");
                else { it.Taken = true; Toast("MUNICION " + def.Name); }
                return;
            }
            var nw = NewWeapon(def);
            // In defusal, the new weapon's own reserve is at least the definition's. Elsewhere, a
            // magazine's worth goes into the shared ammo pool.
            if (_defuse) nw.Reserve = Math.Max(nw.Reserve, def.ReserveAmmo);
            else AddAmmo(def.Ammo, def.MagSize); // a mag's worth into the pack
            var repl = WouldReplace(def);        // bulky slot: swap out your current gun
            int pos;
            if (repl != null)
            {
                // The replaced weapon's reload is cancelled and it is dropped near the player. The
                // new weapon takes its slot.
                pos = _weapons.IndexOf(repl);
                repl.CancelReload();
                AddDrop(LootKind.Weapon, repl.Def, DropSpot(_player.Pos, 1));
                _weapons[pos] = nw;
            }
            else if (def.Melee)                  // melee goes in at the fists' slot
            {
                int fi = FistsIndex();
                // Melee is inserted at the fists' index, which shifts the fists one slot to the
                // right.
                pos = fi >= 0 ? fi : InsertIndexFor(def);
                _weapons.Insert(pos, nw);
            }
            else
            {
                pos = InsertIndexFor(def);
                _weapons.Insert(pos, nw);
                if (pos <= _cur && _cur < _weapons.Count - 1) _cur++;
            }
            // The picked-up weapon always becomes the current one. Any swap in progress is
            // cancelled and zoom and ADS are reset.
            _cur = pos;
            CancelSwap();
            _zoom = false; _ads = false;
            it.Taken = true;
            Toast("RECOGIDO: " + def.Name);
        }
    }
}
