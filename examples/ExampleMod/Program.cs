// Plays the mod loader's and the game's part for one mod, through the stand-ins in stubs/: each
// step goes through the game's own classes and the loader's callbacks.
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Manager;
using Il2CppContent.Scripts.Zenject.Systems.Scenes.System;
using Il2CppContent.Scripts.Zenject.Systems.Stages.Systems;
using Il2CppContent.Scripts.Zenject.Services.Timer.Scripts;
using Il2CppZenject;
using SwarmKit.Services;
using UnityEngine;
using UnityEngine.SceneManagement;

var mod = new ExampleMod();
mod.Register();

SceneManager.LoadScene("Stage1");
var stages = new StageSystem();
var timer = new TimerService();
var scenes = new SceneSystem();
var container = new GameObject("SceneContext").AddComponent<SceneContext>().Container;
container.BindInstance(stages);
container.BindInstance(timer);
container.BindInstance(scenes);
mod.OnSceneWasLoaded(1, "Stage1");

while (!Game.IsReady)
{
	Time.frameCount++;
	mod.OnUpdate();
}

var player = new GameObject("Player").AddComponent<Player>();
player.Spawn();

stages.StartGame(new StageSo { StageId = 1 });
timer.StartTimer();
stages.StartWave(isBoss: false);
stages.EndWave(isBoss: false);
stages.StartWave(isBoss: true);
stages.EndWave(isBoss: true);

timer.Pause();
timer.Resume();

player.Kill(enemyId: 7);
new RunManager(stages, timer).EndRun();

scenes.LoadScene("Menu");
mod.OnSceneWasUnloaded(1, "Stage1");

mod.Unregister();
