@echo off
rem Stand-in del cliente del juego: lo que "Jugar" lanza desde el servidor de prueba.
echo Cliente de prueba de Pelnobex.
pause
