// Runs the tutorial once in the engine stand-in and prints each voice line and stage as it happens.
using System;

var scene = TutorialScene.Build();
new Player(scene, Console.WriteLine).PlayThrough();
