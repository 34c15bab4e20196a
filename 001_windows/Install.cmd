@echo off
rem Installs the Dorsatec Label Automator service (service\LabelAutomatorService.exe
rem beside this file), started with Windows, and starts it. Run it as administrator;
rem running it again does no harm.
sc query DorsatecLabelAutomator >nul 2>&1 || sc create DorsatecLabelAutomator binPath= "\"%~dp0service\LabelAutomatorService.exe\"" start= auto DisplayName= "Dorsatec Label Automator"
sc start DorsatecLabelAutomator
