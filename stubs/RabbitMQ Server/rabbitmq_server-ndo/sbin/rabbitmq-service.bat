#!/bin/bash
# Stand-in for the RabbitMQ Server for Windows' rabbitmq-service.bat, on Debian's rabbitmq-server.
# start starts the node, waits until it is up, then puts the node's Erlang cookie where the Windows
# service leaves it in the system profile: under Mono that path is relative to the program's folder.
case "$1" in
    start)
        rabbitmq-server -detached
        for i in $(seq 60); do
            rabbitmqctl -q await_startup 2>/dev/null && break
            sleep 1
        done
        mkdir -p config/systemprofile
        cp /var/lib/rabbitmq/.erlang.cookie config/systemprofile/.erlang.cookie ;;
    stop)
        rabbitmqctl stop ;;
    install|remove)
        # Nothing to register: Debian's node runs without a Windows service.
        ;;
esac
