@echo off
rem The temperature sensor needs administrator rights, so the script starts elevated.
powershell -NoProfile -ExecutionPolicy Bypass -Command "Start-Process powershell -Verb RunAs -ArgumentList '-NoProfile -ExecutionPolicy Bypass -File \"%~dp0cydarix_stress.ps1\"'"
