/*
 * Tests for the player, NPC and object sprites of an isometric field. Each test starts a field
 * through Play.Start with a Lua script and, where walking matters, a collision polygon. It then
 * drives the game with Window key presses and game.Frame or game.Run. It checks the sprites
 * through their scene nodes and through Play.Cell, which reads the sheet cell a sprite's texture
 * matrix currently shows. The Walker template is filled with string.Format: {0} is the start X,
 * {1} the fifth AddPlayer argument and {2} the X of the second vector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IrrlichtLime.Core;
using IrrlichtLime.Video;
using Xunit;

namespace IsoTests
{
    public class IsoActorTests
    {
        /// <summary>
        /// Every test that uses this template appends PlayerControl(true) to it, and the arrow-key
        /// tests rely on that line to make the player respond to keys.
        /// </summary>
        const string Walker = "AddPlayer('hero', 8, 8, Vector3({0}, 0, 0), {1}, Vector3({2}, 0, 0), 0)\nPlayerControl(true)\n";
        /// <summary>
        /// Closed polygon with corners at ±10 on X and on the second coordinate, written one "x;y"
        /// point per line in the collision file format.
        /// </summary>
        const string Square = "-10;-10\n10;-10\n10;10\n-10;10";

        /// <summary>
        /// True only if the sprite first shows a cell above 0 and later returns to cell 0, each
        /// within Until's 2-second limit. The tests read this as the walk animation running and
        /// then the stand cell returning once the player is blocked.
        /// </summary>
        static bool WalksThenStops(IsoGame game, Iso.AnimatedSprite sprite)
        {
            return Play.Until(game, () => Play.Cell(sprite) > 0) && Play.Until(game, () => Play.Cell(sprite) == 0);
        }

        /// <summary>
        /// Rebuilds the "hero" sheet with one extra one-shot range, "hit", covering cells 4 to 7
        /// with false as its last field. PlayerSheet writes the default file first, and its lines
        /// after the first three are passed again together with the new range.
        /// </summary>
        static void HitSheet(IsoGame game)
        {
            game.PlayerSheet("hero");
            var lines = game.Read("data/spritesheets/hero.txt").Split('\n').Skip(3).Concat(new[] { "hit 4 7 false" });
            game.SpriteSheet("hero", 4, 2, 50, lines.ToArray());
        }

        [Fact]
        public void ArrowKeysWalkThePlayerWithWalkAndStandAnimations()
        {
            using (var game = new IsoGame())
            {
                // The player starts at X 0 with the fifth argument 20 and {2} set to 2, inside
                // Square. GetPlayer is stored in a global so that the next assert can check it
                // returns the same object as scene.player.
                var scene = Play.Start(game, string.Format(Walker, 0, 20, 2) + "SetGlobalVariable('p', GetPlayer())", Square);
                var sprite = scene.player.sprite;
                Assert.Same(scene.player, Iso.Engine.globalVariables["p"]);
                Window.Key(Keys.Right, true);
                // Holding Right must carry the node past X 3 before Until's time limit, and
                // meanwhile the walk animation must be on cell 1 or 2.
                Assert.True(Play.Until(game, () => sprite.sceneNode.Position.X > 3));
                Assert.InRange(Play.Cell(sprite), 1, 2);
                Window.Key(Keys.Right, false);
                // Three frames after releasing the key are enough for the sprite to fall back to
                // the stand cell 0.
                for (int i = 0; i < 3; i++)
                    game.Frame();
                Assert.Equal(0, Play.Cell(sprite));
            }
        }

        [Fact]
        public void PlayerWalksItsSpeedPerSecondOfFrameTime()
        {
            using (var game = new IsoGame())
            {
                // The polygon spans ±500, so nothing blocks the walk: at 20 units per second, 500
                // ms covers only about 10 units.
                var node = Play.Start(game, string.Format(Walker, 0, 20, 2), "-500;-500\n500;-500\n500;500\n-500;500").player.sprite.sceneNode;
                uint start = Iso.Engine.device.Timer.Time;
                Window.Key(Keys.Right, true);
                game.Run(500);
                // X divided by the expected distance must be 1 within 2%. For example, 510 ms of
                // timer time expects 20 × 0.51 = 10.2 units, so X must lie between 10.0 and 10.4.
                // The distance follows the engine timer's elapsed time rather than the 500 ms
                // asked of Run.
                Assert.InRange(node.Position.X / (20f * (Iso.Engine.device.Timer.Time - start) / 1000f), 0.98f, 1.02f);
            }
        }

        [Theory]
        [InlineData(Keys.Right, Keys.None, 1)]
        [InlineData(Keys.Right, Keys.Up, 1)]
        [InlineData(Keys.Left, Keys.None, -1)]
        [InlineData(Keys.Left, Keys.Down, -1)]
        public void SideEdgeStopsThePlayerOffsetAwayFromIt(Keys key, Keys other, int side)
        {
            using (var game = new IsoGame())
            {
                // A strip that is 20 wide on X and 200 long, so only the side edges at X = ±10 can
                // stop a sideways walk.
                var sprite = Play.Start(game, string.Format(Walker, 0, 50, 2), "-10;-100\n10;-100\n10;100\n-10;100").player.sprite;
                Window.Key(key, true);
                // The second key adds a diagonal component (Keys.None adds nothing). The player
                // must still stop on X, and it must stop 2 to 5 units short of the edge on the
                // side it walks toward.
                Window.Key(other, true);
                Assert.True(WalksThenStops(game, sprite));
                Assert.InRange(side * sprite.sceneNode.Position.X, 5, 8);
            }
        }

        [Fact]
        public void InversePolygonBlocksAndRecordingModeLetsThePlayerWalkAnywhere()
        {
            using (var game = new IsoGame())
            {
                // The player starts at X -5 with {2} set to 0. The inverse polygon is a band from
                // X 3 to 9 inside Square, which the walk to the right must not enter.
                var sprite = Play.Start(game, string.Format(Walker, -5, 50, 0), Square, "3;-20\n9;-20\n9;20\n3;20").player.sprite;
                Window.Key(Keys.Right, true);
                Assert.True(WalksThenStops(game, sprite));
                // The stop lies between X 0 and 3, that is, before the band starts at 3.
                Assert.InRange(sprite.sceneNode.Position.X, 0, 3);

                // F12 followed by F9 switches into the collision recording mode. In that mode the
                // player walks past X 10, through both the band and Square's edge.
                Play.Hold(game, Keys.F12);
                Play.Hold(game, Keys.F9);
                Window.Key(Keys.Right, true);
                Assert.True(Play.Until(game, () => sprite.sceneNode.Position.X > 10));
            }
        }

        [Fact]
        public void QueuedPlayerAnimationWaitsForTheOneShotToEnd()
        {
            using (var game = new IsoGame())
            {
                HitSheet(game);
                // The one-shot "hit" is started first and the timed "SW" animation is queued
                // behind it.
                var sprite = Play.Start(game, "AddPlayer('hero', 8, 8, Vector3(0, 0, 0), 20, Vector3(0, 0, 0), 0)\nAnimatePlayer('hit')\nTimedAnimatePlayer('SW', GetCurrentTime() + 100)").player.sprite;
                // The sprite must first reach cell 7, the last cell of hit, and then leave it.
                // Landing on cell 1 or 2 afterwards shows the queued animation took over only once
                // the one-shot had ended.
                Assert.True(Play.Until(game, () => Play.Cell(sprite) == 7));
                Assert.True(Play.Until(game, () => Play.Cell(sprite) != 7));
                Assert.InRange(Play.Cell(sprite), 1, 2);
            }
        }

        [Fact]
        public void ScriptMovesThePlayerWhichFacesTheCameraUntilRemoved()
        {
            using (var game = new IsoGame())
            {
                // The player faces the camera and is moved from the origin to Z 10 over 1000 ms of
                // game time.
                var scene = Play.Start(game, @"AddPlayerCameraFacing('hero', 8, 8, Vector3(0, 0, 0), 20, Vector3(0, 0, 0), 0)
                    LerpMovePlayer(Vector3(0, 0, 0), Vector3(0, 0, 10), GetCurrentTime(), GetCurrentTime() + 1000)");
                var node = scene.player.sprite.sceneNode;
                Assert.Equal(180, node.Rotation.Y);
                // Partway through the move Z has passed 1 but is still below 5, and X stays 0
                // because the move runs along Z only.
                Assert.True(Play.Until(game, () => node.Position.Z > 1));
                Assert.True(node.Position.Z < 5 && node.Position.X == 0);

                // SetPlayer replaces the player sprite, so MovePlayer puts the new node at (1, 2,
                // 3) and not at SetPlayer's (4, 0, 0). The old node keeps X 0 and its last Z.
                Play.Run("SetPlayer('hero', 8, 8, Vector3(4, 0, 0), 20, Vector3(0, 0, 0), 0)\nMovePlayer(Vector3(1, 2, 3))");
                Assert.Equal(new Vector3Df(1, 2, 3), scene.player.sprite.sceneNode.Position);
                Assert.Equal(new Vector3Df(0, 0, node.Position.Z), node.Position);
                Play.Run("RemovePlayer()");
                // RemovePlayer leaves the scene with no player.
                Assert.Null(scene.player);
            }
        }

        [Fact]
        public void NpcRunsItsFunctionEachFrameAndItsActionOncePerReturnNearIt()
        {
            using (var game = new IsoGame())
            {
                // Bob stands 3 units from the hero. demo.Tick counts its calls and stores the X it
                // receives, and demo.Talk counts talks. The stored global keeps the FieldNPC so
                // the test can reach its sprite.
                Play.Start(game, @"AddPlayer('hero', 8, 8, Vector3(0, 0, 0), 20, Vector3(0, 0, 0), 0)
                    AddNPCCameraFacing('bob', 'hero', 8, 8, Vector3(3, 0, 0), 'demo.Tick', 'demo.Talk')
                    SetGlobalVariable('bob', GetNPC('bob'))
                    function demo.Tick(s) count('tick') SetGlobalVariable('x', s.sceneNode.Position.X) end
                    function demo.Talk(s) count('talk') end");
                var bob = (Iso.FieldNPC)Iso.Engine.globalVariables["bob"];
                // Camera-facing on an NPC off the camera's axis gives a Y rotation between 183 and
                // 184, not the exact 180 that a sprite at the origin gets.
                Assert.InRange(bob.sprite.sceneNode.Rotation.Y, 183, 184);
                // One tick has already run by the time Start returns, with X 3.
                Assert.Equal(new double[] { 1, 3 }, new[] { Play.N("tick"), Play.N("x") });
                // Return is held over two frames, released, and then pressed again. Talk reaches
                // only 2, one per press, however many frames the key stays down.
                Window.Key(Keys.Return, true);
                game.Frame();
                game.Frame();
                Window.Key(Keys.Return, false);
                game.Frame();
                Play.Hold(game, Keys.Return);
                Assert.Equal(2, Play.N("talk"));

                // At X 8 bob is out of reach, so another press adds no talk. Tick still runs every
                // frame: 1 + five frames = 6, and X is now 8.
                Play.Run("MoveNPC('bob', Vector3(8, 0, 0))");
                Play.Hold(game, Keys.Return);
                Assert.Equal(2, Play.N("talk"));
                Assert.Equal(new double[] { 6, 8 }, new[] { Play.N("tick"), Play.N("x") });
            }
        }

        [Fact]
        public void QueuedNpcAnimationWaitsForTheOneShotAndRemoveNpcTakesItOutOfTheScene()
        {
            using (var game = new IsoGame())
            {
                HitSheet(game);
                // Like the player test, the NPC queues SW behind the one-shot hit. It is also
                // moved from X 0 to 10 over 200 ms.
                var scene = Play.Start(game, @"AddNPC('bob', 'hero', 8, 8, Vector3(0, 0, 0), 'demo.Tick', '')
                    function demo.Tick() count('tick') end
                    AnimateNPC('bob', 'hit')
                    TimedAnimateNPC('bob', 'SW', GetCurrentTime() + 100)
                    LerpMoveNPC('bob', Vector3(0, 0, 0), Vector3(10, 0, 0), GetCurrentTime(), GetCurrentTime() + 200)");
                var sprite = scene.npcs["bob"].sprite;
                Assert.True(Play.Until(game, () => Play.Cell(sprite) == 7));
                Assert.True(Play.Until(game, () => Play.Cell(sprite) != 7));
                Assert.InRange(Play.Cell(sprite), 1, 2);
                // By the time the queued animation shows, the 200 ms move is under way but not
                // past its end at 10.
                Assert.InRange(sprite.sceneNode.Position.X, 1, 10);

                var gpu = Iso.Engine.device.VideoDriver.GPUProgrammingServices;
                // An empty shader file is written and then loaded. Each draw of the NPC's node
                // raises OnSetConstants, so drawn counts the frames in which the node is drawn.
                game.Write("s.hlsl", "");
                int drawn = 0;
                gpu.OnSetConstants += (services, data) => drawn++;
                sprite.sceneNode.SetMaterialType(gpu.AddHighLevelShaderMaterialFromFiles("s.hlsl", "main", VertexShaderType.VS_1_1, "s.hlsl", "main", PixelShaderType.PS_1_1, MaterialType.Solid));
                game.Frame();
                double ticks = Play.N("tick");
                Play.Run("RemoveNPC('bob')");
                game.Frame();
                // Only the frame before RemoveNPC drew the node. After the removal, neither a draw
                // nor a tick happens.
                Assert.Equal(1, drawn);
                Assert.Equal(ticks, Play.N("tick"));
            }
        }

        [Fact]
        public void ObjectsAnimateWithTimeTurnTransparentFaceTheCameraAndGoAway()
        {
            using (var game = new IsoGame())
            {
                // "loop" covers cells 5 to 7 and repeats, while "once" covers cells 1 to 3 and
                // does not.
                game.SpriteSheet("sheet", 4, 2, 20, "loop 5 7 true", "once 1 3 false");
                var scene = Play.Start(game, @"AddObject('box', 'sheet', 8, 8, Vector3(1, 2, 3))
                    AddObjectCameraFacing('sign', 'sheet', 8, 8, Vector3(0, 0, 0))
                    AnimateObject('box', 'loop')
                    ObjectTransparent('box', true)
                    SetGlobalVariable('box', GetObject('box'))");
                var box = scene.objects["box"];
                Assert.Same(box, Iso.Engine.globalVariables["box"]);
                Assert.Equal(new Vector3Df(1, 2, 3), box.sceneNode.Position);
                // ObjectTransparent(true) sets the node's first material to
                // TransparentAlphaChannel.
                Assert.Equal(MaterialType.TransparentAlphaChannel, box.sceneNode.GetMaterial(0).Type);
                Assert.Equal(180, scene.objects["sign"].sceneNode.Rotation.Y);
                var seen = new HashSet<int>();
                // The box is sampled every 10 ms for 200 ms. It must show more than one cell, and
                // every cell seen must lie in loop's range 5 to 7. The message lists the cells
                // seen if the assert fails.
                for (int i = 0; i < 20; i++)
                {
                    game.Run(10);
                    seen.Add(Play.Cell(box));
                }
                Assert.True(seen.Count > 1 && seen.All(c => c >= 5 && c <= 7), string.Join(",", seen));

                Play.Run("RemoveObject('box')");
                // RemoveObject drops the name both from objects and from spritesKeys.
                Assert.False(scene.objects.ContainsKey("box") || scene.spritesKeys.Contains("box"));
            }
        }

        [Fact]
        public void OneShotObjectAnimationStaysOnItsLastFrame()
        {
            using (var game = new IsoGame())
            {
                game.SpriteSheet("sheet", 4, 2, 20, "once 1 3 false");
                var box = Play.Start(game, "AddObject('box', 'sheet', 8, 8, Vector3(0, 0, 0))\nAnimateObject('box', 'once')").objects["box"];
                // 240 ms is well past the three cells of "once". The animation is marked finished
                // and holds cell 3, its last cell, instead of going back to 1.
                game.Run(240);
                Assert.True(box.isFinished);
                Assert.Equal(3, Play.Cell(box));
            }
        }
    }
}
