// Makes the quest cuboids assets/cuboids/*.blk with the game's own Chunks, ChunkDisk and Cuboid.save_file
// (a flat server world on a temporary root). Run once after a build, from the repo root:
//   (cd bin/Debug/net48 && OUTDIR=$OLDPWD/assets/cuboids csharp -r:./balls.exe -r:./OpenTK.dll -r:./Newtonsoft.Json.dll $OLDPWD/assets/cuboids.csx)
using System; using System.IO; using balls; using balls.server; using OpenTK;
var outdir = Environment.GetEnvironmentVariable("OUTDIR");
var root = Path.Combine(Path.GetTempPath(), "cubgen" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(root);
Reality.set_root(root); Util.setroot(root); Util.setcommon(Path.GetTempPath());
Blockdb.load();
var ws = new WorldSettings(); ws.name = "gen"; ws.isflat = true; ws.seed = "1";
var w = World.world_open_server(ws, "gen", true);
int n = 0;
Func<int,int,Vector3i> corner = (sx, sz) => { n++; var at = new Vector3i(n * 64, 150, 0); var c = w.chunks.load_get_chunk(at.X, at.Z, "gen"); w.decorate(c); for (int x = 0; x < sx; x++) for (int z = 0; z < sz; z++) { var c2 = w.chunks.load_get_chunk(at.X + x, at.Z + z, "gen"); if (!c2.decorated) w.decorate(c2); } return at; };
Action<Vector3i,int,int,int,int,int,int,Blockid> fill = (b,x0,y0,z0,x1,y1,z1,bid) => { for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++) w.chunks.set_block(new Vector3i(b.X + x, b.Y + y, b.Z + z), bid); };
// a hut: stone floor, brick walls sx by sz and h high with a door gap on z=0, glass roof
Action<Vector3i,int,int,int> hut = (b,sx,sz,h) => { fill(b,0,0,0,sx-1,0,sz-1,Blockid.Stone); fill(b,0,1,0,sx-1,h,sz-1,Blockid.Brick); fill(b,1,1,1,sx-2,h,sz-2,Blockid.Air); fill(b,sx/2,1,0,sx/2,2,0,Blockid.Air); fill(b,0,h+1,0,sx-1,h+1,sz-1,Blockid.Glass); };
Action<Vector3i,int,int,int,string> script = (b,x,y,z,text) => { var e = new Extra(Blockid.Script, null, null, 0, 0, false); e.sign_set_text(text); w.chunks.set_block(new Vector3i(b.X + x, b.Y + y, b.Z + z), e, false); };
Action<string,Vector3i,int,int,int> save = (name,b,sx,sy,sz) => {
	var cub = new Cuboid(); cub.cuboid = new Area(new Vector3i(b), new Vector3i(b.X + sx, b.Y + sy, b.Z + sz)); cub.name = name;
	var all = new Area(cub.cuboid); all.end.X--; all.end.Y--; all.end.Z--; cub.add("all", all, true);
	cub.chunkdisk = new ChunkDisk(w.chunks, cub.cuboid.start, cub.cuboid.end);
	cub.save_file(Path.Combine(outdir, name + ".blk")); Console.WriteLine("saved " + name); };
// an NPC in a hut who says intro, offers one option, and that option ends the script (the quest's scriptend)
Func<string,string,string,string,string> npc = (who,intro,opt,after) =>
	"character " + who + "\nfn onload\nintro \"" + intro + "\"\noption txt=\"" + opt + "\" action=done\nfn done\njustsay \"" + after + "\"\nscriptend\nend character\nfn onload\ncreate_character name=" + who + " at=3,1,3\n";
Vector3i b;
b = corner(7,7); hut(b,7,7,3);
script(b,1,1,5, "story \"Farmer\"\n" + npc("farmer","I am the farmer. These seeds will feed you.","Thank you","Plant them and watch them grow").Replace("justsay", "drop block=blackberry_seeds title=seeds n=4\njustsay"));
save("farmer", b, 7, 5, 7);
b = corner(5,5); hut(b,5,5,3);
script(b,1,1,3, "story \"Stranger\"\n" + npc("stranger","Hello there, I lost my way down here.","Who are you?","A stranger, like you. Look for the purple crystals."));
save("stranger", b, 5, 5, 5);
b = corner(5,5); fill(b,0,0,0,4,0,4,Blockid.Stone); fill(b,0,1,0,4,3,4,Blockid.Stone); fill(b,1,1,1,3,3,3,Blockid.Air);
save("rescue", b, 5, 5, 5);
b = corner(6,6); fill(b,0,0,0,5,0,5,Blockid.Stone); fill(b,0,1,0,0,3,0,Blockid.Brick); fill(b,5,1,0,5,3,0,Blockid.Brick); fill(b,0,1,5,0,3,5,Blockid.Brick); fill(b,5,1,5,5,3,5,Blockid.Brick); fill(b,0,4,0,5,4,5,Blockid.Brick); w.chunks.set_block(new Vector3i(b.X + 2, b.Y + 1, b.Z + 2), Blockid.Iron_ore);
save("mine", b, 6, 5, 6);
b = corner(11,11); hut(b,11,11,6); fill(b,0,7,0,0,8,0,Blockid.Brick); fill(b,10,7,0,10,8,0,Blockid.Brick); fill(b,0,7,10,0,8,10,Blockid.Brick); fill(b,10,7,10,10,8,10,Blockid.Brick);
script(b,1,1,9, "story \"Castle\"\n" + npc("king","You found my castle, traveller.","I am ready","Then go, the world is yours to explore."));
save("castle", b, 11, 9, 11);
b = corner(7,7); hut(b,7,7,3);
script(b,1,1,5, "story \"Alvin\"\n" + npc("alvin","I am Alvin. I have been alone here for so long.","Come with me","I will stay and keep the walls safe."));
save("alvin", b, 7, 5, 7);
b = corner(7,7); hut(b,7,7,3);
script(b,1,1,5, "story \"Jack\"\n" + npc("jack","Jack is my name, I trade in stories.","Tell me one","Beyond the walls there is a realm in space."));
save("jack", b, 7, 5, 7);
b = corner(9,9); fill(b,0,0,0,8,0,8,Blockid.Stone); fill(b,0,1,0,8,1,8,Blockid.Glass); fill(b,1,1,1,7,1,7,Blockid.Air);
save("space", b, 9, 3, 9);
World.close_all();
Directory.Delete(root, true);
