using FpsBase.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace FpsBase;

public partial class Game1
{
    /// <summary>Brazos y arma en primera persona: cada brazo va del hombro a su mano, y la mano se
    /// mueve con el golpe del arma.</summary>
    private void AddHandsView(Weapon w, Matrix vm)
    {
        Vector3 P(Vector3 a) => Vector3.Transform(a, vm);
        // Local yaw, pitch and roll, then only the view's rotation. The translation is set
        // afterwards on each result.
        Matrix R(float yaw, float pitch, float roll) => Matrix.CreateRotationY(yaw) * Matrix.CreateRotationX(pitch)
            * Matrix.CreateRotationZ(roll) * Rot(vm);
        ArmColors(out var sleeve, out var skin);
        var d = w.Def;
        float fresh = 1 - w.Kick;                                      // 0 → 1 en el golpe y lo que sigue
        // The arc peaks at fresh 0.4 and is back at 0 from fresh 0.8 on. With Kick 0.6, fresh is
        // 0.4, the clamp gives 0.5 and sin(π·0.5) = 1. At rest it is forced to exactly 0.
        float m = w.Kick > 0.001f
            ? MathF.Sin(MathF.PI * MathHelper.Clamp(fresh * 1.25f, 0, 1)) : 0;   // arco del golpe
        // hombros: derecho e izquierdo
        var stock = Vector3.Transform(new Vector3(0.24f, -0.46f, 0.22f), vm);
        var fore = Vector3.Transform(new Vector3(-0.24f, -0.46f, 0.22f), vm);

        if (d == WeaponDefs.Fists)
        {
            bool right = !_punchLeft;        // golpea la mano derecha o la izquierda
            float pr = right ? m : 0, pl = right ? 0 : m;
            var fistR = new Vector3(-0.13f, -0.19f, -0.45f) + new Vector3(0.07f, 0.04f, -0.16f) * pr
                + new Vector3(0f, -0.01f, 0.03f) * pl;                 // saca el puño hacia adelante
            var fistL = new Vector3(0.15f, -0.21f, -0.39f) + new Vector3(-0.1f, 0.05f, -0.2f) * pl
                + new Vector3(0f, -0.01f, 0.03f) * pr;
            BareArm(P(fistR), fore, R(0.25f - 0.2f * pr, 0.1f, -0.35f - 1.1f * pr), sleeve, skin, hand: true);
            BareArm(P(fistL), stock, R(-0.3f + 0.25f * pl, 0.15f, 0.4f + 1.1f * pl), sleeve, skin, hand: true);
        }
        else if (d == WeaponDefs.Knife)
        {
            // la mano derecha baja y gira con el golpe
            var holdk = new Vector3(0.17f - 0.2f * m, -0.22f + 0.04f * m,
                -0.4f - 0.08f * MathF.Sin(MathF.PI * MathHelper.Clamp(fresh * 1.25f, 0, 1)));
            var rk = R(0.15f + 0.9f * m, 0.25f - 0.15f * m, 0.2f + 0.5f * m);  // borde descendente al chocar
            rk.Translation = P(holdk);
            HeldModel(d, Hold, rk);    // mango apoyado en la muñeca
            BareArm(P(holdk), stock, rk, sleeve, skin, hand: true);     // la mano baja y el codo la sigue
            BareArm(P(new Vector3(-0.16f, -0.26f, -0.42f) + new Vector3(0f, -0.04f, 0.03f) * m),
                fore, R(0.25f, 0.1f, -0.3f), sleeve, skin, hand: true);
            return;
        }
        else if (d.Grenade != GrenadeKind.None)
        {
            // tras soltarla: primero el impulso del tiro (wind), después la mano vuelve (back)
            float rf = w.Kick > 0.001f ? fresh : 1f;
            // rf below 0.55 is the throw impulse; from 0.55 to 1 is the return, rescaled to 0..1
            // over the last 0.45.
            float wind = rf < 0.55f ? 1 - Ease(rf / 0.55f) : 0;
            float back = rf < 0.55f ? 0 : 1 - Ease((rf - 0.55f) / 0.45f);
            float held = _nadeHoldBlend;         // 0 tap, 1 sostenida
            // sostenida: la mano sube para el tiro largo y baja para el corto
            var tp = _nadeLong ? new Vector3(0.05f, 0.07f, 0.12f) : new Vector3(0f, -0.09f, 0f);
            var hold = new Vector3(0.16f, -0.22f, -0.4f) + tp * held
                + new Vector3(-0.03f, 0.12f, -0.2f) * wind + new Vector3(0.02f, -0.28f, 0.04f) * back;
            var rn = R(-0.15f, 0.3f - 0.9f * wind + (_nadeLong ? -0.4f : 0.5f) * held, 0.15f);
            rn.Translation = P(hold);
            // la granada se ve en reposo y otra vez pasada la mitad del gesto de tirar
            bool idle = w.Kick <= 0.001f || rf > 0.55f;
            if (idle) HeldModel(d, NadeGrip(d), rn);        // agarrada por su centro
            BareArm(P(hold), stock, rn, sleeve, skin, hand: !idle);
            bool fire = d.Grenade == GrenadeKind.Fire;
            // la otra mano acompaña el gesto
            var fingers = new Vector3(0.02f, -0.24f, -0.41f) + new Vector3(-0.18f, -0.1f, 0.05f) * MathF.Max(wind, back)
                + (fire ? new Vector3(-0.1f, 0.05f, -0.1f) : new Vector3(-0.16f, 0.06f, -0.06f)) * held;
            var rh = R(0.4f, 0.2f, -0.2f);
            BareArm(P(fingers), fore, rh, sleeve, skin, hand: true);
            if (fire)
            {
                // la incendiaria lleva su llama
                if (idle && held > 0.3f) AddRagFlame(Matrix.CreateTranslation(-NadeGrip(d)) * rn, d);
            }
            else if (held > 0.3f)            // sostenida: un aro de aluminio entre los dedos de la otra mano
            {
                rh.Translation = P(fingers + new Vector3(0.03f, 0.03f, -0.03f));
                var aluminio = new Color(190, 190, 195);
                // Four thin boxes frame a square 0.044 wide with walls 0.006 thick on the XZ
                // plane: the ring.
                _dyn.AddBox(new Vector3(-0.022f, -0.003f, -0.022f), new Vector3(0.022f, 0.003f, -0.016f), aluminio, rh);
                _dyn.AddBox(new Vector3(-0.022f, -0.003f, 0.016f), new Vector3(0.022f, 0.003f, 0.022f), aluminio, rh);
                _dyn.AddBox(new Vector3(-0.022f, -0.003f, -0.022f), new Vector3(-0.016f, 0.003f, 0.022f), aluminio, rh);
                _dyn.AddBox(new Vector3(0.016f, -0.003f, -0.022f), new Vector3(0.022f, 0.003f, 0.022f), aluminio, rh);
            }
            return;
        }
        else
        {
            // las demás armas: sus piezas tal cual en la vista
            foreach (var b in d.Parts) _dyn.AddBox(b.Min, b.Max, b.Color, vm);
        }
    }

    /// <summary>Llama titilante en la punta de la granada incendiaria; <paramref name="m"/> es el
    /// modelo de la granada, así viaja con la mano.</summary>
    private void AddRagFlame(Matrix m, WeaponDef d)
    {
        // Parts must not be empty; [^1] throws otherwise.
        var bag = d.Parts[^1];                                  // la última pieza: la llama sale de su tope
        var top = new Vector3((bag.Min.X + bag.Max.X) * 0.5f, bag.Max.Y, (bag.Min.Z + bag.Max.Z) * 0.5f);
        // The product of the two sines stays in -1..1, so fl stays between 0.7 and 1.0.
        float fl = 0.85f + 0.15f * MathF.Sin(_clock * 31f) * MathF.Sin(_clock * 17f + 1f);
        // The inner flame sways sideways by at most 0.004.
        float b = MathF.Sin(_clock * 23f) * 0.004f;
        _dyn.AddBox(top + new Vector3(-0.016f, 0f, -0.016f), top + new Vector3(0.016f, 0.035f * fl, 0.016f),
            new Color(255, 120, 30), m);
        _dyn.AddBox(top + new Vector3(-0.009f + b, 0.01f, -0.009f), top + new Vector3(0.009f + b, 0.055f * fl, 0.009f),
            new Color(255, 215, 80), m);
    }

    /// <summary>Punto de agarre de la granada: el centro de su primera pieza.</summary>
    private static Vector3 NadeGrip(WeaponDef d)
    {
        // Parts must not be empty.
        var part = d.Parts[0];
        return (part.Min + part.Max) * 0.5f;
    }

    /// <summary>La matriz sin su traslación: solo el giro.</summary>
    private static Matrix Rot(Matrix m)
    {
        // Matrix is a struct, so only this copy loses its translation.
        m.Translation = Vector3.Zero;
        return m;
    }

    private bool Speaking(int slot) => _voice != null && _voice.Speaking(slot, _netClock);

    /// <summary>El nivel de un trozo de voz llevado a la boca: casi en silencio no la mueve, y lo
    /// demás la abre con una curva suave (la gente habla bajito y la boca tiene que verse).</summary>
    private static float MouthOpen(float level)
        => MathF.Pow(MathHelper.Clamp((level - 0.04f) / 0.55f, 0f, 1f), 0.7f);

    /// <summary>Boca de los jugadores, cada uno a su tiempo. Lo que llega se guarda y se aplica un
    /// instante más tarde, cuando se oye la voz.</summary>
    private void UpdateMouths(float dt)
    {
        var net = _netMatch;
        if (net == null) return;
        foreach (var kv in net.Bodies)
        {
            var b = kv.Value;
            if (_mouthQueue.TryGetValue(kv.Key, out var q))
                while (q.Count > 0 && q.Peek().Item1 + MouthDelay <= _netClock) { b.MouthTarget = q.Dequeue().Item2; b.MouthHold = 0.09f; }
            StepMouth(b, dt);
        }
        if (_tpBody != null)
        {
            // The local body follows the live mic level with no delay.
            if (_talking && _voice != null) { _tpBody.MouthTarget = MouthOpen(_voice.Level); _tpBody.MouthHold = 0.1f; }
            StepMouth(_tpBody, dt);
        }
    }

    private static void StepMouth(Bot b, float dt)
    {
        b.MouthHold -= dt;
        // Once the hold runs out, or the body is dead, the target is closed.
        float t = b.MouthHold > 0 && b.Alive ? b.MouthTarget : 0f;
        float speed = t > b.Mouth ? 30f : 14f;    // abre rápido, cierra lento
        // The step is capped at 1 so a long dt never overshoots. At dt 0.016 while opening, 0.48
        // of the gap is closed per frame.
        b.Mouth += (t - b.Mouth) * Math.Min(1f, dt * speed);
    }

    /// <summary>El chat de voz: el micro del jugador (mantener tecla o siempre abierto) y el envío de
    /// sus trozos a la sala.</summary>
    private void UpdateVoice(float dt, KeyboardState keys)
    {
        var net = _netMatch;
        // Mouths keep moving even when the voice is closed below.
        UpdateMouths(dt);
        // Mode 2 closes the voice entirely and skips capture.
        if (net == null || _room == null || _settings.VoiceMode == 2)
        {
            // Se cierra del todo (devuelve el micro), no solo se calla
            if (_voice != null) { _voice.Dispose(); _voice = null; }
            _talking = false; return;
        }
        if (_voice == null)
        {
            _voice = new VoiceChat(); RequestMicPermission?.Invoke();   // el pedido del mic acompaña su arranque
            // The toast only shows if Start gives a reason.
            if (!_voice.Start() && _voice.Problem.Length > 0) Toast("CHAT DE VOZ: " + _voice.Problem);
        }

        bool wantKey = keys.IsKeyDown(_settings.Key("voice"));
        bool open = _settings.VoiceMode == 1 || _touchMode;
        if (open)
        {
            // Abierto: habla mientras hay nivel y sostiene 0.45 s en cada pausa para no cortar palabras
            if (_voice.Level > 0.06f) _voiceHang = 0.45f; else _voiceHang -= dt;
            _talking = _voiceHang > 0;
        }
        else _talking = wantKey;
        // In open mode it always captures, so the level keeps being measured.
        _voice.Pump(_talking || open);   // abierto captura siempre para medir el nivel
        if (_voice.Blocked && !_voiceBlockedSaid)
        {
            _voiceBlockedSaid = true;
            Toast("CHAT DE VOZ: EL SISTEMA NO DEJA USAR EL MICROFONO (PROBALO EN PERSONAJE)");
        }

        // The queue is drained even while not talking, so old chunks are dropped instead of sent
        // later.
        while (_voice.Outgoing.Count > 0)
        {
            var data = _voice.Outgoing.Dequeue();
            if (!_talking) continue;
            // The chunk number is skipped on receipt.
            var w = new NetWriter(Msg.Voice).Int(net.MySlot).Byte(_voiceSeq++).Bytes(data, data.Length);
            if (net.IsHost) RelayVoice(net.MySlot, _player.Pos, w.ToArray(), null);    // local, sin retardo
            else _room.SendToHost(w.ToArray(), reliable: false);    // uno perdido no se espera
        }
    }

    /// <summary>El host reenvía la voz a los que están a alcance de oírla (nunca al que habla ni al
    /// que se la mandó).</summary>
    private void RelayVoice(int speaker, Vector3 at, byte[] data, RoomMember except)
    {
        var net = _netMatch;
        foreach (var m in _room.Authority.Members)
        {
            // A member with no peer, the one who forwarded it, and the speaker are all skipped.
            if (m.Peer == null || m == except || m.Slot == speaker) continue;
            // With no known position the listener counts as standing at the speaker, so they are
            // in range.
            var her = net.Pos.TryGetValue(m.Slot, out var p) ? p : at;
            // 2500 is 50 squared: the range is 50 units.
            if (Vector3.DistanceSquared(her, at) > 2500f) continue; // fuera de alcance: no se manda
            _room.SendTo(m, data, reliable: false);
        }
    }

    private bool OnVoiceMessage(NetReader r, RoomMember from)
    {
        if (r.Type != Msg.Voice) return false;
        var net = _netMatch;
        int ownerSlot = r.Int();
        r.Byte();                               // número de trozo: no se usa
        var data = r.Bytes(VoiceChat.Chunk);

        if (net.IsHost)                         // aquí viene de un soldado: se le pone su número
        {
            if (from == null) return true;      // sin remitente: nada que reenviar
            // The sender's claimed slot is replaced with the slot of the member it came from.
            ownerSlot = from.Slot;
            var at = net.Pos.TryGetValue(ownerSlot, out var p) ? p : _player.Pos;
            RelayVoice(ownerSlot, at, new NetWriter(Msg.Voice).Int(ownerSlot).Byte(0)
                .Bytes(data, data.Length).ToArray(), from);
        }
        // Your own voice is never played, though the host has already relayed it.
        if (ownerSlot == net.MySlot) return true;

        // La boca de ahí: el nivel del trozo, un instante más tarde como la voz
        double level = 0;
        for (int i = 0; i < data.Length; i++) { float s = VoiceChat.Decode(data[i]); level += s * s; }
        // RMS of the decoded samples scaled by 3500 and capped at 1. An RMS of 1750 gives 0.5
        // before MouthOpen.
        float mouth = data.Length > 0 ? (float)Math.Min(1, Math.Sqrt(level / data.Length) / 3500) : 0;
        if (!_mouthQueue.TryGetValue(ownerSlot, out var q)) _mouthQueue[ownerSlot] = q = new();
        q.Enqueue(new(_netClock, MouthOpen(mouth)));
        while (q.Count > 8) q.Dequeue();
        if (_settings.VoiceMode == 2) return true;   // no quiere oírlo: la boca sí, la voz no
        if (!net.Bodies.TryGetValue(ownerSlot, out var body)) return true;
        // Desde la cabeza (donde está la boca), no desde los pies
        var src = body.Pos + new Vector3(0, 1.6f, 0);
        var ears = EarsAt(src, 40f, out float gain);
        // Too faint to hear: nothing is played.
        if (gain <= 0.01f) return true;
        if (_voice == null) _voice = new VoiceChat();   // para oír hace falta aunque no se hable
        _voice.Play(ownerSlot, data, data.Length, gain * 1.6f * (_settings.VoiceVolume / 100f), ears, _netClock);
        return true;
    }

    private void DrawVoiceHud(int s, int sm, Viewport vp)
    {
        if (_netMatch == null || _voice == null || _settings.VoiceMode == 2) return;   // mutismo: no se oye tampoco
        int x = 4 * s, y = vp.Height - 4 * s - 4 * s - PixelFont.Height(sm) * 3 - 14 * s;
        string micHint;
        Color col;
        if (!_voice.Capturing) { micHint = "MIC: " + (_voice.Problem.Length > 0 ? _voice.Problem : "APAGADO"); col = new(230, 120, 100); }
        else if (_talking) { micHint = "((( HABLANDO )))"; col = new(140, 255, 150); }
        else
        {
            micHint = (_settings.VoiceMode == 1 || _touchMode)
                ? "MIC ABIERTO" : "MIC: " + KeyName(_settings.Key("voice")) + " PARA HABLAR";
            col = Color.White * 0.6f;
        }
        PixelFont.DrawShadow(_sb, _px, micHint, x, y, sm, col);
    }

    private void StopVoice()
    {
        _voice?.Dispose();   // suelta el micro del todo
        _voice = null; _talking = false;
        _voiceBlockedSaid = false;   // en la sala nueva se avisa si el sistema lo bloquea otra vez
    }

    /// <summary>Arma las tarjetas del menú de compra: armas por columna, equipo y granadas.</summary>
    private void BuildBuyEntries()
    {
        void Weapon(WeaponDef d, int column) => _buyEntries.Add(new BuyEntry
        {
            Name = d.Name, Price = d.Price, Column = column, Parts = d.Parts,
            Owned = () => HasWeapon(d), Allowed = () => true, Buy = () => BuyWeapon(d),
        });

        // Cleared first so rebuilding doesn't duplicate cards.
        _buyEntries.Clear();
        Weapon(WeaponDefs.Pistol, 0);
        Weapon(WeaponDefs.Glock, 0);
        Weapon(WeaponDefs.Usp, 0);
        Weapon(WeaponDefs.Revolver, 0);
        Weapon(WeaponDefs.Deagle, 0);
        Weapon(WeaponDefs.Smg, 1);
        Weapon(WeaponDefs.Mac10, 1);
        Weapon(WeaponDefs.P90, 1);
        Weapon(WeaponDefs.Shotgun, 1);
        Weapon(WeaponDefs.Xm1014, 1);
        Weapon(WeaponDefs.Rifle, 2);
        Weapon(WeaponDefs.Ak47, 2);
        Weapon(WeaponDefs.M4a4, 2);
        Weapon(WeaponDefs.Lmg, 2);
        Weapon(WeaponDefs.Rpg, 2);
        Weapon(WeaponDefs.Ssg08, 3);
        Weapon(WeaponDefs.Awp, 3);
        Weapon(WeaponDefs.Sniper, 3);
        _buyEntries.Add(new BuyEntry
        {
            Name = "CHALECO", Price = ArmorPrice, Column = 4, Parts = VestParts,
            Owned = () => _armor >= MaxHealth, Allowed = () => true, Buy = BuyArmor,
        });
        _buyEntries.Add(new BuyEntry
        {
            Name = "KIT DE DESACTIVACION", Price = KitPrice, Column = 4, Parts = KitParts,
            Owned = () => _kit, Allowed = () => PlayerTeam == 1, Buy = BuyKit,   // solo la defensa
        });
        // Each iteration's def is its own variable, so every lambda keeps its own grenade.
        foreach (var def in WeaponDefs.Grenades)
        {
            _buyEntries.Add(new BuyEntry
            {
                Name = def.Name, Price = def.Price, Column = 5, Parts = def.Parts,
                Owned = () => GrenadeFull(def), Allowed = () => true, Buy = () => BuyGrenade(def),
            });
        }
        // The new entries have no cards yet; a zero width never matches a viewport, so the next
        // LayoutBuy recomputes.
        _buyLayoutW = 0;   // obliga a recalcular los cuadros
    }

    /// <summary>Reparte las tarjetas en la grilla; solo se recalcula si cambió el tamaño de pantalla.</summary>
    private void LayoutBuy(Viewport vp)
    {
        if (_buyLayoutW == vp.Width && _buyLayoutH == vp.Height) return;
        _buyLayoutW = vp.Width; _buyLayoutH = vp.Height;
        // Scale of at least 2. At 720 pixels high it is 3.
        int s = Math.Max(2, vp.Height / 240);
        int gap = 4 * s;
        int left = (int)(vp.Width * 0.05f), right = vp.Width - left;
        int top = (int)(vp.Height * 0.2f), bottom = vp.Height - 12 * s;
        int cols = BuyColumns.Length;
        int cardW = (right - left - gap * (cols - 1)) / cols;

        var perColumn = new int[BuyColumns.Length];
        // Every entry's Column must be below BuyColumns.Length, or this indexing throws.
        foreach (var e in _buyEntries) perColumn[e.Column]++;
        // Even with few entries per column, cards never get taller than four rows allow.
        int rows = 4;                                 // al menos cuatro filas de alto
        for (int i = 0; i < BuyColumns.Length; i++) rows = Math.Max(rows, perColumn[i]);
        // Cards are never taller than 0.8 of their width.
        int cardH = Math.Min((int)(cardW * 0.8f), (bottom - top - gap * (rows - 1)) / rows);
        int label = PixelFont.Height(s) + PixelFont.Height(Math.Max(1, s - 1)) + 6 * s;   // nombre y precio

        var next = new int[BuyColumns.Length];
        foreach (var e in _buyEntries)
        {
            // Rows are handed out in list order per column, the same order EntryAt and RowOf count
            // in. Insertion order in BuildBuyEntries is the vertical order.
            int row = next[e.Column]++;
            e.Card = new Rectangle(left + e.Column * (cardW + gap), top + row * (cardH + gap), cardW, cardH);
            int pad = 3 * s;
            e.Model = new Rectangle(e.Card.X + pad, e.Card.Y + pad, e.Card.Width - 2 * pad,
                Math.Max(8, e.Card.Height - label - pad));
        }
    }

    private BuyEntry EntryAt(int column, int row)
    {
        int n = 0;
        foreach (var e in _buyEntries)
            if (e.Column == column && n++ == row) return e;
        return null;
    }

    private int RowOf(BuyEntry entry)
    {
        int n = 0;
        foreach (var e in _buyEntries)
        {
            if (e == entry) return n;
            if (e.Column == entry.Column) n++;
        }
        return 0;
    }

    private void UpdateBuyMenu(float dt, KeyboardState keys, MouseState mouse)
    {
        bool KeyHit(Keys k) => keys.IsKeyDown(k) && _prevKeys.IsKeyUp(k);

        // Edge-triggered against _prevKeys, so the key that opened the menu doesn't close it while
        // held.
        if (KeyHit(_settings.Key("buy")) || KeyHit(Keys.Escape)) { CloseBuy(); return; }
        LayoutBuy(GraphicsDevice.Viewport);
        if (_buyFlash > 0) _buyFlash -= dt;
        _clock += dt;

        // flechas o WASD: se mueve por la grilla; si la columna de al lado es más corta, cae en su última fila
        var cur = _buyEntries[Math.Clamp(_buySel, 0, _buyEntries.Count - 1)];
        int col = cur.Column, row = RowOf(cur);
        int dx = (KeyHit(Keys.Right) || KeyHit(Keys.D) ? 1 : 0) - (KeyHit(Keys.Left) || KeyHit(Keys.A) ? 1 : 0);
        int dy = (KeyHit(Keys.Down) || KeyHit(Keys.S) ? 1 : 0) - (KeyHit(Keys.Up) || KeyHit(Keys.W) ? 1 : 0);
        if (dx != 0 || dy != 0)
        {
            // The column is clamped with no wrap. Moving up from row 0 asks for row -1, the loop
            // below never runs, and the selection stays put.
            int nc = Math.Clamp(col + dx, 0, BuyColumns.Length - 1);
            var target = EntryAt(nc, row + dy);
            // If the next column is shorter, walk up from the wanted row until an entry exists, so
            // the move lands on that column's last row.
            for (int r = row + dy; target == null && r >= 0; r--) target = EntryAt(nc, r);
            if (target != null) _buySel = _buyEntries.IndexOf(target);
        }
        if (KeyHit(Keys.Enter) || KeyHit(Keys.Space)) TryBuy(_buyEntries[_buySel]);

        for (int i = 0; i < _buyEntries.Count; i++)
        {
            if (!_buyEntries[i].Card.Contains(mouse.X, mouse.Y)) continue;
            // A still cursor doesn't steal the keyboard's selection.
            if (mouse.X != _prevMouse.X || mouse.Y != _prevMouse.Y) _buySel = i;   // el mouse elige solo si se movió
            if (mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released)
            {
                _buySel = i;
                TryBuy(_buyEntries[i]);
            }
        }
    }

    private void TryBuy(BuyEntry e)
    {
        int before = _money;
        e.Buy();
        // A purchase is detected only by the money changing. A Buy that refuses leaves _money as
        // it was, and so does a zero-price buy.
        if (_money == before) return;      // no se compró nada
        Sfx.Play(Sfx.Buy, 0.7f, 0f, 0f);
        _buyFlash = 0.25f;
        _buyFlashEntry = e;
    }

    private void DrawBuyPanel(int s, int sm)
    {
        var vp = GraphicsDevice.Viewport;
        LayoutBuy(vp);
        _sb.Draw(_px, new Rectangle(0, 0, vp.Width, vp.Height), new Color(8, 10, 14) * 0.82f);
        int mx = (int)(vp.Width * 0.05f), my = (int)(vp.Height * 0.06f);
        PixelFont.DrawShadow(_sb, _px, "COMPRAR", mx, my, s * 2, Color.White);
        PixelFont.DrawRight(_sb, _px, "$" + _money, vp.Width - mx, my, s * 2, new Color(120, 230, 120));
        // Rounded up and never below 0.
        PixelFont.DrawCentered(_sb, _px, "QUEDAN " + Math.Max(0, (int)Math.Ceiling(_phaseTime)) + " S",
            vp.Width / 2, my + s, s, new Color(255, 200, 60));

        // títulos de columna con su raya
        int cardW = _buyEntries[0].Card.Width;
        for (int i = 0; i < BuyColumns.Length; i++)
        {
            // Every column needs at least one entry, or first is null here.
            var first = EntryAt(i, 0);
            int hy = first.Card.Y - PixelFont.Height(sm) - 4 * sm;
            PixelFont.Draw(_sb, _px, BuyColumns[i], first.Card.X, hy, sm, new Color(150, 160, 180));
            _sb.Draw(_px, new Rectangle(first.Card.X, first.Card.Y - 2 * sm, cardW, Math.Max(1, sm / 2)), new Color(80, 90, 110));
        }

        for (int i = 0; i < _buyEntries.Count; i++)
        {
            var e = _buyEntries[i];
            var card = e.Card;
            bool sel = i == _buySel;
            bool owned = e.Owned();
            bool allowed = e.Allowed();
            bool afford = _money >= e.Price;

            var bg = sel ? new Color(40, 52, 72) : new Color(24, 28, 38);
            if (e == _buyFlashEntry && _buyFlash > 0) bg = new Color(70, 120, 70);   // recién comprado
            _sb.Draw(_px, card, bg);
            _sb.Draw(_px, e.Model, sel ? new Color(52, 66, 90) : new Color(32, 37, 50));
            var edge = sel ? new Color(140, 190, 255) : owned ? new Color(255, 200, 60) : new Color(55, 62, 80);
            _sb.Draw(_px, new Rectangle(card.X, card.Y, card.Width, sm), edge);
            _sb.Draw(_px, new Rectangle(card.X, card.Bottom - sm, card.Width, sm), edge);
            _sb.Draw(_px, new Rectangle(card.X, card.Y, sm, card.Height), edge);
            _sb.Draw(_px, new Rectangle(card.Right - sm, card.Y, sm, card.Height), edge);

            // el nombre se achica hasta caber en la tarjeta
            int ns = s;
            while (ns > 1 && PixelFont.Width(e.Name, ns) > card.Width - 4 * s) ns--;
            int ty = e.Model.Bottom + 2 * s;
            PixelFont.DrawCentered(_sb, _px, e.Name, card.Center.X, ty, ns, allowed ? Color.White : new Color(110, 115, 130));

            string tag;
            Color tagCol;
            if (!allowed) { tag = "SOLO DEFENSA"; tagCol = new Color(110, 115, 130); }
            else if (owned) { tag = "EN TU EQUIPO"; tagCol = new Color(255, 200, 60); }
            else { tag = "$" + e.Price; tagCol = afford ? new Color(120, 230, 120) : new Color(230, 90, 90); }
            PixelFont.DrawCentered(_sb, _px, tag, card.Center.X, ty + PixelFont.Height(ns) + 2 * sm, sm, tagCol);
            // && binds before ||: dimmed when not allowed, or when neither affordable nor owned.
            if (!allowed || !afford && !owned) _sb.Draw(_px, card, Color.Black * 0.35f);   // no se puede comprar
        }

        PixelFont.DrawCentered(_sb, _px, "CLICK O ENTER: COMPRAR     FLECHAS: ELEGIR     B O ESC: CERRAR",
            vp.Width / 2, vp.Height - 9 * sm, sm, new Color(130, 140, 160));
    }
}
